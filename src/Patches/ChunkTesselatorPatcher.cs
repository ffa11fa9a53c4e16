/*
 * Changes how the chunk tesselator computes visible faces and hands each chunk's visibility data
 * to the mod's memory manager. The transpiler on CalculateVisibleFaces finds the comparison of a
 * block's DrawType against 16 and routes both outcomes into an added check: when the block reports
 * AllSidesOpaque, bit 128 is ORed into the face-visibility local. The postfix reads the
 * tesselator's private currentChunkDraw32 buffer by reflection and passes a copy, with the chunk
 * origin, to the memory manager.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using RenriLia.RenriLia;
using RenriLia.Utils;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenriLia.Patches;

[HarmonyPatchCategory("renrilia")]
[HarmonyPatch(typeof(ChunkTesselator))]
class ChunkTesselatorPatcher {
  public static FieldInfo VisibilityArrayFieldInfo = typeof(ChunkTesselator).GetField("currentChunkDraw32", BindingFlags.Instance | BindingFlags.NonPublic);
  
  [HarmonyPatch("CalculateVisibleFaces")]
  [HarmonyTranspiler]
  public static IEnumerable<CodeInstruction> ChunkTesselatorTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
    bool found = false;
    bool atBlockDrawType = false;
    bool atMatchCode = false;
    CodeInstruction? prev = null;
    CodeInstruction? curBlockldloc = null;
    CodeInstruction? branchTarget = null;

    // Attached to the reloaded block instruction, so both the equal path and the redirected
    // not-equal path reach the opacity check.
    Label injectionLabel = generator.DefineLabel();
    object? faceVisibilityFlags = null;
    
    foreach(var instruction in instructions) {
      if (found) {
	yield return instruction;
      } else {
      // The not-equal branch now jumps to the added check. Its old target is kept for the new
      // brfalse, which skips the flag update when the block isn't AllSidesOpaque.
      if (atMatchCode && instruction.opcode == OpCodes.Bne_Un_S) {
	branchTarget = new CodeInstruction(OpCodes.Brfalse_S, instruction.operand);
	instruction.operand = injectionLabel;
      } else if (atMatchCode && instruction.opcode == OpCodes.Ldloc_S) {
	faceVisibilityFlags = instruction.operand;
      } else if (atMatchCode && instruction.opcode == OpCodes.Stloc_S) {
	yield return instruction;

	// The instruction just before the DrawType load was cloned at that point, so this reloads the
	// same block before AllSidesOpaque is read.
	curBlockldloc!.labels.Add(injectionLabel);
	yield return curBlockldloc;
	yield return new CodeInstruction(OpCodes.Callvirt, typeof(Block).GetProperty("AllSidesOpaque").GetGetMethod());
	yield return branchTarget;

	yield return new CodeInstruction(OpCodes.Ldloc_S, faceVisibilityFlags);
	yield return new CodeInstruction(OpCodes.Ldc_I4, 128);
	yield return new CodeInstruction(OpCodes.Or);
	yield return new CodeInstruction(OpCodes.Stloc_S, faceVisibilityFlags);

	atMatchCode = false;
	found = true;
	// The stloc.s was already yielded above, so continue skips the yield at the end of the loop.
	continue;
      } else if (atBlockDrawType) {
	if (instruction.opcode == OpCodes.Ldc_I4_S && instruction.operand is sbyte drawTypeValue && drawTypeValue == 16) {
	  atMatchCode = true;
	}
	atBlockDrawType = false;
      } else if (instruction.opcode == OpCodes.Ldfld && (instruction.operand as FieldInfo)?.DeclaringType == typeof(Block) && (instruction.operand as FieldInfo)?.Name == "DrawType") {
	atBlockDrawType = true;
	curBlockldloc = prev!.Clone();
      }
	prev = instruction;
	yield return instruction;
      }
      
    }
    if (!found) throw new InvalidPatchException("[HarmonyPatches] Could not patch ChunkTessleator!");
  }

  [HarmonyPatch("CalculateVisibleFaces")]
  [HarmonyPostfix]
  public static void OnCalculateVisibleFaces(ChunkTesselator __instance, bool skipChunkCenter, int baseX, int baseY, int baseZ, bool __result) {
    if (__result && !skipChunkCenter) {
      // Copied with ToArray because the tesselator reuses its buffer for the next chunk. Skipped
      // when tesselation failed or the chunk center was skipped, and below GL 4.6, where there is
      // no memory manager.
      RenriLiaModSystem.Instance.MemoryManager?.AddChunkFromVisibilityData(
	((byte[])VisibilityArrayFieldInfo.GetValue(__instance)).ToArray(),
	skipChunkCenter,
	new BlockPos(baseX, baseY, baseZ)
      );
    }
  }
}
