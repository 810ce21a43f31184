using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SelroDor;

// UpdateItemDrag cancels the held drag as soon as the right mouse button is down. While a stack is held
// and the inventory is visible, right click is left to the mod's own placing instead.
internal static class MouseDragGuard
{
  /// <summary>
  /// Buttons other than right act as GetMouseButton. The right button cancels only when no stack is
  /// held or the inventory is hidden.
  /// </summary>
  private static bool RightClickCancelsDrag(int button) =>
    ZInput.GetMouseButton(button) && (button != 1 || !MouseControls.HasHeldStack || !InventoryGui.IsVisible());

  // Expects exactly one GetMouseButton call in UpdateItemDrag; otherwise the method is left untouched.
  [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
  private static class GuardNativeDragCancel
  {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
    {
      List<CodeInstruction> code = new(original);
      MethodInfo GetMouseButton = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseButton), new[] { typeof(int) });
      MethodInfo Guard = AccessTools.Method(typeof(MouseDragGuard), nameof(RightClickCancelsDrag));

      // Calls are matched by name and declaring type, so every GetMouseButton overload is counted.
      int seen = 0;
      for (int i = 0; i < code.Count; i++)
      {
        MethodInfo m = code[i].operand as MethodInfo;
        if (m != null && m.Name == GetMouseButton.Name && m.DeclaringType == GetMouseButton.DeclaringType) seen++;
      }
      // Any other count leaves the method body unpatched and logs a warning.
      if (seen != 1)
      {
        StackifyPlugin.Log?.LogWarning(
          "Mouse half-stack guard expects one RMB check in InventoryGui.UpdateItemDrag, found " + seen);
        return code;
      }

      for (int i = 0; i < code.Count; i++)
      {
        MethodInfo m = code[i].operand as MethodInfo;
        if (m != null && m.Name == GetMouseButton.Name && m.DeclaringType == GetMouseButton.DeclaringType)
        {
          // The guard takes the same int and returns a bool, so the call is swapped in place
          // without changing the stack.
          code[i].opcode = OpCodes.Call;
          code[i].operand = Guard;
          break;
        }
      }
      return code;
    }
  }
}
