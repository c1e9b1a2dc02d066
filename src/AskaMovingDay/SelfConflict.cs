using System;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

// The game's checks for a structure already standing where another is about
// to be put. While a structure is being moved, its own outpost and its own
// entry in the settlement's structure list would be found by those checks
// and refuse the move. The prefixes take them out for the duration of the
// check and the postfixes put them back where they were.
internal static partial class SelfConflict
{
	// The outpost gate for the session last asked. It is rebuilt when
	// another session asks. The list version is cached so the outpost's
	// index is only searched again after the list has changed.
	private static MoveSession _gateSession;
	private static Gate _gate;

	// The same for the settlement's structure list, used by the uniqueness
	// check.
	private static MoveSession _uniqueGateSession;
	private static UniqueGate _uniqueGate;

	// The session a cleanup fault was last logged for. Both postfixes log
	// and pass through rather than rethrow, and each report names the
	// session it is for so one fault logs once.
	private static MoveSession _failureSession;

	internal static void Arm(Harmony harmony)
	{
		var overlap = AccessTools.DeclaredMethod(typeof(Settlement), nameof(Settlement.FindOverlappingOutpost),
			new[] { typeof(Vector3).MakeByRefType(), typeof(float).MakeByRefType(), typeof(bool).MakeByRefType() });
		ArmingReport.TryPatch(harmony, overlap, "SSSGame.Settlement.FindOverlappingOutpost",
			prefix: new HarmonyMethod(typeof(SelfConflict), nameof(SkipOwnOutpostPrefix)),
			postfix: new HarmonyMethod(typeof(SelfConflict), nameof(RestoreOwnOutpostPostfix)));

		var unique = AccessTools.DeclaredMethod(typeof(Settlement), nameof(Settlement.CheckUniqueness),
			new[] { typeof(StructureTemplate), typeof(bool) });
		ArmingReport.TryPatch(harmony, unique, "SSSGame.Settlement.CheckUniqueness",
			prefix: new HarmonyMethod(typeof(SelfConflict), nameof(SkipOwnStructurePrefix)),
			postfix: new HarmonyMethod(typeof(SelfConflict), nameof(RestoreOwnStructurePostfix)));
	}

	// Puts the moving structure back in the slot it was taken from in the
	// settlement's structure list.
	public static void RestoreOwnStructurePostfix(StructureSkip __state)
	{
		if (__state.Index < 0) return;
		try
		{
			__state.Structures[__state.Index] = __state.Target;
			var gate = _uniqueGate;
			if (gate != null && ReferenceEquals(gate.Structures, __state.Structures))
				gate.Version = __state.Structures._version;
		}
		catch (Exception ex)
		{
			LogFailure(MovingDayTool.ActiveSession,
				"putting the moving structure back in the settlement's structure list", ex);
		}
	}

	private static UniqueGate UniqueGateFor(MoveSession session)
	{
		if (ReferenceEquals(session, _uniqueGateSession)) return _uniqueGate;
		_uniqueGateSession = session;
		_uniqueGate = null;
		var target = session.Target;
		var settlement = target == null ? null : target.Settlement;
		if (settlement == null || settlement._structures == null) return null;
		_uniqueGate = new()
		{
			SettlementPointer = settlement.Pointer,
			Structures = settlement._structures,
			Target = target
		};
		return _uniqueGate;
	}

	private static int TargetIndex(UniqueGate gate)
	{
		var version = gate.Structures._version;
		if (version != gate.Version)
		{
			gate.Index = gate.Structures.IndexOf(gate.Target);
			gate.Version = version;
		}
		return gate.Index;
	}

	// Reinserts the moving outpost and gives the settlement back its
	// default outpost.
	public static void RestoreOwnOutpostPostfix(OutpostSkip __state)
	{
		// Nothing was removed.
		if (__state.Index < 0 && __state.DefaultOutpost == null) return;

		try
		{
			if (__state.Index >= 0)
			{
				__state.Outposts.Insert(__state.Index, __state.Outpost);
				var gate = _gate;
				if (gate != null && ReferenceEquals(gate.Outposts, __state.Outposts))
					gate.Version = __state.Outposts._version;
			}
		}
		catch (Exception ex)
		{
			LogFailure(MovingDayTool.ActiveSession,
				"putting the moving outpost back in the settlement's outpost list", ex);
		}
		try
		{
			if (__state.DefaultOutpost != null) __state.Settlement._defaultOutpost = __state.DefaultOutpost;
		}
		catch (Exception ex)
		{
			LogFailure(MovingDayTool.ActiveSession,
				"putting the settlement's default outpost back", ex);
		}
	}

	// Searches the list again only when its version has changed.
	private static int OutpostIndex(Gate gate)
	{
		var version = gate.Outposts._version;
		if (version != gate.Version)
		{
			gate.Index = gate.Outposts.IndexOf(gate.Outpost);
			gate.Version = version;
		}
		return gate.Index;
	}

	private static Gate GateFor(MoveSession session)
	{
		if (ReferenceEquals(session, _gateSession)) return _gate;
		_gateSession = session;
		_gate = null;
		var target = session.Target;
		var settlement = target == null ? null : target.Settlement;
		if (settlement == null) return null;
		var own = target.GetComponentInChildren<OutpostStructure>(true);
		var core = settlement.GetSettlementCore();
		var wasDefault = core != null && core.Pointer == target.Pointer;
		if (own == null && !wasDefault) return null;
		_gate = new()
		{
			SettlementPointer = settlement.Pointer,
			Outposts = own == null ? null : settlement._outposts,
			Outpost = own,
			DefaultOutpost = wasDefault ? settlement._defaultOutpost : null
		};
		return _gate;
	}

	// Logged once per session, so one report stands for the rest.
	private static void LogFailure(MoveSession session, string what, Exception ex)
	{
		if (session != null && ReferenceEquals(session, _failureSession)) return;
		_failureSession = session;
		Plugin.Log.LogError($"[MovingDay] {what} threw; the game's own result stands: {ex}");
	}

	// Built once per session: the settlement, its outpost list, the moving
	// structure's outpost and, if it was the core, the default outpost.
	private sealed class Gate
	{
		internal nint SettlementPointer;
		internal Il2CppSystem.Collections.Generic.List<OutpostStructure> Outposts;
		internal OutpostStructure Outpost;
		internal DefaultOutpostComponent DefaultOutpost;
		internal int Index = -1;
		internal int Version = -1;
	}

	// As Gate, for the settlement's structure list and the moving structure.
	private sealed class UniqueGate
	{
		internal nint SettlementPointer;
		internal Il2CppSystem.Collections.Generic.List<Structure> Structures;
		internal Structure Target;
		internal int Index = -1;
		internal int Version = -1;
	}

	public struct OutpostSkip
	{
		internal Il2CppSystem.Collections.Generic.List<OutpostStructure> Outposts;
		internal OutpostStructure Outpost;
		internal int Index;
		internal Settlement Settlement;
		internal DefaultOutpostComponent DefaultOutpost;
	}

	public struct StructureSkip
	{
		internal Il2CppSystem.Collections.Generic.List<Structure> Structures;
		internal Structure Target;
		internal int Index;
	}
}
