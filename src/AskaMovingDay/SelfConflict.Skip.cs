/*
 * The prefixes of SelfConflict's two patches: while a structure is being moved, they take its own
 * outpost (and, for the core, the settlement's default outpost) and its own structure-list slot out
 * of the settlement for the length of the game's check, and record in __state what the matching
 * postfix puts back.
 */
using System;
using SSSGame;

namespace AskaMovingDay;

internal static partial class SelfConflict
{
	public static void SkipOwnOutpostPrefix(Settlement __instance, out OutpostSkip __state)
	{
		__state = new OutpostSkip { Index = -1 };
		var session = MovingDayTool.ActiveSession;
		if (session == null || session.Kind != MoveTargetKind.Structure || __instance == null) return;
		try
		{
			var gate = GateFor(session);
			if (gate == null || gate.SettlementPointer != __instance.Pointer) return;
			if (gate.Outposts != null)
			{
				int index = OutpostIndex(gate);
				if (index >= 0)
				{
					gate.Outposts.RemoveAt(index);
					__state.Outposts = gate.Outposts;
					__state.Outpost = gate.Outpost;
					__state.Index = index;
				}
			}
			if (gate.DefaultOutpost != null && __instance._defaultOutpost != null)
			{
				__state.Settlement = __instance;
				__state.DefaultOutpost = __instance._defaultOutpost;
				__instance._defaultOutpost = null;
			}
		}
		catch (Exception ex)
		{
			LogFailure(session, "taking the moving outpost out of the settlement's outpost list", ex);
		}
	}

	public static void SkipOwnStructurePrefix(Settlement __instance, out StructureSkip __state)
	{
		__state = new StructureSkip { Index = -1 };
		var session = MovingDayTool.ActiveSession;
		if (session == null || session.Kind != MoveTargetKind.Structure || __instance == null) return;
		try
		{
			var gate = UniqueGateFor(session);
			if (gate == null || gate.SettlementPointer != __instance.Pointer) return;
			int index = TargetIndex(gate);
			if (index < 0) return;
			gate.Structures[index] = null;
			__state.Structures = gate.Structures;
			__state.Target = gate.Target;
			__state.Index = index;
		}
		catch (Exception ex)
		{
			LogFailure(session, "taking the moving structure out of the settlement's structure list", ex);
		}
	}
}
