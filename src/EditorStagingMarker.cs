/*
 * Declares an empty component type that holds no state and runs no code.
 */
using UnityEngine;

namespace ValheimAxiom
{
    public sealed class EditorStagingMarker : MonoBehaviour
    {
    }
}
