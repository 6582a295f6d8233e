/*
 * Treats the arrow keys and WASD as one set of directions on a keyboard. Each direction counts
 * when either of its two keys does: held for the plain methods, pressed this frame for the Now
 * ones.
 */
using UnityEngine.InputSystem;

namespace GameOrient
{
  // Piltastene og WASD.
  static class Arrows
  {
    public static bool Up(Keyboard k) => k.upArrowKey.isPressed || k.wKey.isPressed;
    public static bool Down(Keyboard k) => k.downArrowKey.isPressed || k.sKey.isPressed;
    public static bool Left(Keyboard k) => k.leftArrowKey.isPressed || k.aKey.isPressed;
    public static bool Right(Keyboard k) => k.rightArrowKey.isPressed || k.dKey.isPressed;
    public static bool UpNow(Keyboard k) => k.upArrowKey.wasPressedThisFrame || k.wKey.wasPressedThisFrame;
    public static bool DownNow(Keyboard k) => k.downArrowKey.wasPressedThisFrame || k.sKey.wasPressedThisFrame;
    public static bool LeftNow(Keyboard k) => k.leftArrowKey.wasPressedThisFrame || k.aKey.wasPressedThisFrame;
    public static bool RightNow(Keyboard k) => k.rightArrowKey.wasPressedThisFrame || k.dKey.wasPressedThisFrame;
    /// <summary>
    /// Gives 1 for right alone, -1 for left alone, and 0 for both or neither.
    /// </summary>
    public static float Turn(Keyboard k) => (Right(k) ? 1 : 0) - (Left(k) ? 1 : 0);
  }
}
