// Stand-in for the game's own assemblies: Windmill, the wind-driven part of a mill.
using UnityEngine;

public class Windmill : MonoBehaviour
{
}
