// Stand-in for the game's own types (its main assembly), which can't be had here: the bell's two
// server-side commands that the plug-in patches, and the input manager that tells gameplay from
// menus.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class Bell : MonoBehaviour
{
    public int Rings { get; private set; }
    public int Swings { get; private set; }

    // Kept out of line so that Harmony's prefix always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeUserCode_CmdTryRing__FirstPersonController(NetworkConnectionToClient senderConnection)
    {
        Rings++;
        Console.WriteLine("The bell rings.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeUserCode_CmdStartAnimation__FirstPersonController(NetworkConnectionToClient senderConnection)
    {
        Swings++;
        Console.WriteLine("The bell swings.");
    }
}

public class InputManager : MonoBehaviour
{
    public enum InputState
    {
        Default,
        Move
    }

    public static InputManager Instance { get; set; }

    public InputState CurrentInputState { get; set; }
}
