using UnityEngine;

/// <summary>
/// Sits on the launcher screen; offline is set when the player chooses to play offline.
/// </summary>
public class LauncherManager : MonoBehaviour
{
    public bool offline;
}
