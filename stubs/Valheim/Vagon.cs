// Stand-in for the game's own assemblies: Vagon, a cart that can be pulled.
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
