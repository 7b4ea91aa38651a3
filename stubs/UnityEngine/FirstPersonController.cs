// Stand-in for the Standard Assets first person controller, which can't be had here: Net only
// disables it on the copies it spawns, so it does nothing.
using UnityEngine;

namespace UnityStandardAssets.Characters.FirstPerson
{
    public class FirstPersonController : MonoBehaviour
    {
    }
}
