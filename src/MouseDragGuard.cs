/*
 * Keeps the game from cancelling a right-button drag while a stack is held on a visible inventory
 * screen. A transpiler on InventoryGui.UpdateItemDrag replaces its single ZInput.GetMouseButton
 * call with RightClickCancelsDrag.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SelroDor;

internal static class MouseDragGuard
{
    /// <summary>
    /// Returns the normal result for every button except button 1, which reads false while a stack
    /// is held and the inventory is visible.
    /// </summary>
    private static bool RightClickCancelsDrag(int button)
        => ZInput.GetMouseButton(button) && (button != 1 || !MouseControls.HasHeldStack || !InventoryGui.IsVisible());

    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    private static class GuardNativeDragCancel
    {
        /// <summary>
        /// Patches only when exactly one matching call exists; any other count logs a warning and
        /// leaves the method unchanged. The replacement is static and takes the same int, so the
        /// stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
        {
            List<CodeInstruction> code = new(original);
            MethodInfo read = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseButton), new[] { typeof(int) });
            MethodInfo guarded = AccessTools.Method(typeof(MouseDragGuard), nameof(RightClickCancelsDrag));
            int matches = 0;
            foreach (CodeInstruction instruction in code)
                if (instruction.operand is MethodInfo method && method.Name == read.Name && method.DeclaringType == read.DeclaringType) ++matches;
            if (matches != 1)
            {
                StackifyPlugin.Log?.LogWarning($"Mouse half-stack guard expects one RMB check in InventoryGui.UpdateItemDrag, found {matches}");
                return code;
            }
            foreach (CodeInstruction instruction in code)
                if (instruction.operand is MethodInfo method && method.Name == read.Name && method.DeclaringType == read.DeclaringType)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = guarded;
                    break;
                }
            return code;
        }
    }
}
