// Stand-in for the game's own assemblies: Ship, a boat a player can stand on.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
