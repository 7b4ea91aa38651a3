using UnityEngine;

/// <summary>
/// Holds the player that Net hands it once the log-in is answered.
/// </summary>
public class Octree : MonoBehaviour
{
    public GameObject player;
}
