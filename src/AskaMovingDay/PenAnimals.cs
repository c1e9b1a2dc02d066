/*
 * Records where each pet kept in the kennels under a structure sits relative to that structure's
 * move root, and later puts each pet back at that relative pose. Collect runs before the move. It
 * walks every kennel's owned and hosted pet lists and stores each pet once, with its pose in
 * root-local space. Reseat runs after the move. It turns each stored pose back into world space
 * from the root's new placement, then warps the pet there. Each lookup is wrapped in a try that
 * logs the failure and skips only that item, so one failure never stops the rest.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.AI;
using UnityEngine;

// Animals that live in pens (kennels) under a moved structure are not carried along by the
// move on their own. Before the move, each animal's pose is recorded in the move root's local
// space; after the move, it is re-seated at that same local pose.
namespace AskaMovingDay
{
    internal static class PenAnimals
    {
        /// <summary>
        /// Tag placed at the start of every warning and error logged here.
        /// </summary>
        private const string Prefix = "[MovingDay][commit][pen]";

        /// <summary>
        /// Holds one recorded pet. Its values are set once in the constructor and never change, so
        /// the pose stays as it was before the move.
        /// </summary>
        internal sealed class Animal
        {
            internal Animal(Pet pet, string petName, string kennelName, Transform root,
                            Vector3 localPosition, Quaternion localRotation)
            {
                Pet = pet;
                PetName = petName;
                KennelName = kennelName;
                // Stores a reference to the live Transform, not a copy of its pose. Reseat
                // therefore reads the root's new position and rotation after the move.
                Root = root;
                LocalPosition = localPosition;
                LocalRotation = localRotation;
            }

            internal Pet Pet { get; }
            internal string PetName { get; }
            internal string KennelName { get; }

            /// <summary>The structure's move Root - what LocalPosition is stored relative to.</summary>
            internal Transform Root { get; }

            /// <summary>Pet position in the Root's local space, pre-move.</summary>
            internal Vector3 LocalPosition { get; }

            /// <summary>Pet orientation relative to the Root, pre-move.</summary>
            internal Quaternion LocalRotation { get; }
        }

        /// <summary>
        /// Walk a structure root for its pen animals, along with each one's place relative to
        /// the root - read BEFORE the move, while every pose is still pristine.
        /// Every call is individually guarded: a failure here only means some animals are left
        /// behind, and the caller moves the structure either way.
        /// </summary>
        internal static List<Animal> Collect(Structure root, string structureName)
        {
            // Each early return below gives an empty or partial list, never null, so the caller
            // can always pass the result to Reseat.
            var animals = new List<Animal>();
            if (root == null) return animals;

            Transform rootTransform;
            try { rootTransform = root.transform; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': reading the root transform threw ({e.Message}) - the move goes ahead, but any pen animals will be left behind.");
                return animals;
            }
            if (rootTransform == null) return animals;

            // Every Kennel under the root, including inactive ones.
            Il2CppArrayBase<Kennel> kennels;
            // The true argument also finds kennels on inactive objects, so pets in a disabled pen
            // are still carried.
            try { kennels = root.GetComponentsInChildren<Kennel>(true); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': scanning for kennels threw ({e.Message}) - the move goes ahead, but any pen animals will be left behind.");
                return animals;
            }
            if (kennels == null || kennels.Length == 0) return animals;

            // A pet can be referenced more than once: record it once. Keyed on pointer identity.
            var seen = new HashSet<IntPtr>();
            for (int k = 0; k < kennels.Length; k++)
            {
                Kennel kennel;
                try { kennel = kennels[k]; }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"{Prefix} '{structureName}': reading Kennel[{k}] threw: {e.Message} - skipping it.");
                    continue;
                }
                if (kennel == null) continue;

                // A kennel that throws keeps the pets already added to the list, and the loop goes
                // on to the next kennel.
                try { CollectFromKennel(kennel, rootTransform, animals, seen, structureName); }
                catch (Exception e)
                {
                    // animals.Count is the total across every kennel read so far, not only this
                    // one.
                    Plugin.Log.LogWarning($"{Prefix} '{structureName}': reading kennel '{SafeName(kennel)}' failed after {animals.Count} animal(s) were collected ({e.Message}) - the move goes ahead and those are still carried, but any others will be left behind.");
                }
            }
            return animals;
        }

        private static void CollectFromKennel(Kennel kennel, Transform rootTransform,
                                              List<Animal> animals, HashSet<IntPtr> seen,
                                              string structureName)
        {
            string kennelName = SafeName(kennel);
            // Walk both the owned and the hosted pets; duplicates are filtered by pointer.
            try
            {
                // Owned entries wrap the pet, so it is read through .pet. Hosted entries are pets
                // themselves. Owned pets are walked first, so a pet found in both lists is
                // recorded under "_ownedPets".
                var owned = kennel._ownedPets;
                if (owned != null)
                {
                    for (int i = 0; i < owned.Count; i++)
                    {
                        var entry = owned[i];
                        if (entry != null) CollectOne(entry.pet, "_ownedPets", kennelName, rootTransform, animals, seen);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': reading _ownedPets on '{kennelName}' threw: {e.Message} - carrying on with _hostedPets.");
            }

            try
            {
                var hosted = kennel._hostedPets;
                if (hosted != null)
                {
                    for (int i = 0; i < hosted.Count; i++)
                    {
                        CollectOne(hosted[i], "_hostedPets", kennelName, rootTransform, animals, seen);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': reading _hostedPets on '{kennelName}' threw: {e.Message}.");
            }
        }

        /// <summary>Record one pet's pre-move pose relative to the Root; skip (loudly) if it has no transform.</summary>
        private static void CollectOne(Pet pet, string listName, string kennelName, Transform rootTransform,
                                       List<Animal> animals, HashSet<IntPtr> seen)
        {
            if (pet == null) return;
            // The pointer is added before the transform is read. A pet whose transform read fails
            // is therefore still marked as seen and is not tried again from another list.
            if (!seen.Add(pet.Pointer)) return; // already recorded via another list

            string petName = SafePetName(pet);
            try
            {
                Transform petTransform = pet.transform;
                if (petTransform == null)
                {
                    Plugin.Log.LogWarning($"{Prefix} animal '{petName}' in '{kennelName}' ({listName}): no transform to read a pre-move pose from - it will be left behind.");
                    return;
                }

                Vector3 worldPos = petTransform.position;
                Quaternion worldRot = petTransform.rotation;

                // Relative to the ROOT, and while it is still pristine.
                Vector3 localPos = rootTransform.InverseTransformPoint(worldPos);
                // Multiplying the inverse root rotation on the left gives the pet's rotation in
                // the root's frame. Example: root yaw 0°, pet yaw 30°, stored local yaw 30°.
                // Reseat then applies the new root rotation on the left, so a root turned to yaw
                // 90° gives the pet yaw 120°.
                Quaternion localRot = Quaternion.Inverse(rootTransform.rotation) * worldRot;

                animals.Add(new Animal(pet, petName, kennelName, rootTransform, localPos, localRot));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} animal '{petName}' in '{kennelName}' ({listName}): collecting it threw: {e.Message} - it will be left behind.");
            }
        }

        /// <summary>
        /// Seat each animal at its recorded pose relative to the structure's move Root, after the move.
        /// </summary>
        internal static void Reseat(List<Animal> animals, string structureName)
        {
            // An empty list from Collect comes here, so nothing happens when no pets were found.
            if (animals == null || animals.Count == 0) return;

            for (int i = 0; i < animals.Count; i++)
            {
                Animal animal = animals[i];
                if (animal == null) continue;
                // Each pet has its own try, so one pet that throws does not stop the others. The
                // whole exception, including the stack trace, is logged as an error.
                try { ReseatOne(animal, structureName); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"{Prefix} '{structureName}': re-seating '{animal.PetName}' threw: {e}");
                }
            }
        }

        private static void ReseatOne(Animal animal, string structureName)
        {
            // A null here also covers a pet destroyed since it was collected, because Unity's ==
            // treats destroyed objects as null.
            Pet pet = animal.Pet;
            if (pet == null)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': skipping '{animal.PetName}' - the animal is gone.");
                return;
            }

            Transform petTransform = pet.transform;
            if (petTransform == null)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': skipping '{animal.PetName}' - the animal has no transform.");
                return;
            }

            // If the Root was destroyed between collect and re-seat, skip rather than guess.
            Transform movedRoot = animal.Root;
            if (movedRoot == null)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': skipping '{animal.PetName}' - the move root is gone, so its pose cannot be reconstructed.");
                return;
            }

            _ = petTransform.position;
            // Inverse of the step in CollectOne, using the root's current pose. Example with unit
            // scale: root at (10,0,0) with yaw 0 and pet at (12,0,3) gives local (2,0,3). After a
            // move to (50,0,20) with yaw 90°, the local offset rotates to (3,0,-2), so the target
            // is (53,0,18).
            Vector3 target = movedRoot.TransformPoint(animal.LocalPosition);
            Quaternion targetRot = movedRoot.rotation * animal.LocalRotation;

            // Clear any running match-target first, so it cannot pull the animal back.
            try { pet.AbortMatchTarget(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': AbortMatchTarget() on '{animal.PetName}' threw: {e.Message} - re-seating anyway, but a running match-target may pull it back.");
            }

            // Warp through the AI controller when there is one; otherwise write the transform.
            var controller = SafeController(pet);
            // Warp takes only a position, so the rotation is written to the transform straight
            // after it.
            if (controller != null)
            {
                controller.Warp(target);
                petTransform.rotation = targetRot;
            }
            else
            {
                // Sets position and rotation in one call.
                petTransform.SetPositionAndRotation(target, targetRot);
            }

            _ = petTransform.position;
        }

        /// <summary>
        /// The pet's CreatureController, or null when it has none or it could not be read.
        /// </summary>
        private static CreatureController SafeController(Pet pet)
        {
            // Any exception reading the field becomes null, and ReseatOne then falls back to
            // writing the transform directly.
            try
            {
                var c = pet._AIController;
                return c == null ? null : c;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Prefix} reading _AIController threw: {e.Message} - falling back to a transform write.");
                return null;
            }
        }

        /// <summary>
        /// Returns the IL2CPP runtime type name, or a placeholder in angle brackets when the object
        /// is null or the read throws.
        /// </summary>
        private static string TypeNameOf(Il2CppSystem.Object obj)
        {
            if (obj == null) return "<null>";
            try { return obj.GetIl2CppType().Name; }
            catch (Exception e) { return "<type read threw: " + e.Message + ">"; }
        }

        private static string SafePetName(Pet pet)
        {
            // A null name becomes "<null>" and a thrown exception becomes a placeholder, so log
            // lines always get a string.
            try { return pet.GetName() ?? "<null>"; }
            catch (Exception e) { return "<threw: " + e.Message + ">"; }
        }

        // Diagnostics only.
        private static string InKennelText(Pet pet)
        {
            // Text form of the pet's _inKennel value, or a placeholder if reading it throws.
            try { return pet._inKennel.ToString(); }
            catch (Exception e) { return "<threw: " + e.Message + ">"; }
        }

        private static string MtActiveText(Pet pet)
        {
            // Text form of the pet's _mtActive value, or a placeholder if reading it throws.
            try { return pet._mtActive.ToString(); }
            catch (Exception e) { return "<threw: " + e.Message + ">"; }
        }

        private static string SafeName(UnityEngine.Object obj)
        {
            // The null test uses Unity's overloaded ==, so a destroyed object is shown as "<null>"
            // rather than having its name read.
            try { return obj != null ? obj.name : "<null>"; }
            catch (Exception e) { return "<threw: " + e.Message + ">"; }
        }

        private static string FmtFull(Vector3 v)
        {
            // The R format prints each component with enough digits to round-trip the exact float,
            // unlike Vector3.ToString, which rounds.
            return $"({v.x:R},{v.y:R},{v.z:R})";
        }
    }
}
