// Stand-in for the game's characters and the places they use (SSSGame, SSSGame.AI): characters,
// villagers with their homes, pets in kennels, interactions with their sessions, the population
// manager, and the session/player lookups (SSSGame.Network). Plain managed versions of the members
// the plug-in calls.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio;
using UnityEngine;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace SSSGame
{
    /// <summary>Something that can take part in an interaction.</summary>
    public interface IInteractionAgent
    {
        T TryCast<T>() where T : Il2CppObjectBase;
    }

    /// <summary>Something that can be given tasks (a resident of a homestead).</summary>
    public interface ITaskAgent
    {
        T TryCast<T>() where T : Il2CppObjectBase;
    }

    /// <summary>A character: the player or a creature.</summary>
    public class Character : MonoBehaviour, IInteractionAgent
    {
        public string characterName;
        public bool isLocalPlayer;
        public Transform _mtTarget;
        public bool _mtActive;
        public bool _mtForceRotation;

        public string GetName() => string.IsNullOrEmpty(characterName) ? name : characterName;

        /// <summary>Starts walking/turning to a target transform (match target).</summary>
        public void MatchTarget(Transform target, bool forceRotation)
        {
            _mtTarget = target;
            _mtActive = target != null;
            _mtForceRotation = forceRotation;
            if (target != null) transform.SetPositionAndRotation(target.position, target.rotation);
        }

        public void AbortMatchTarget()
        {
            _mtActive = false;
            _mtForceRotation = false;
        }
    }

    public class VillagerSurvival : Il2CppSystem.Object
    {
        public bool IsSleeping;
    }

    /// <summary>A villager; its home is a homestead, and its home origin is where it returns to.</summary>
    public class Villager : Character, ITaskAgent
    {
        public Homestead _homestead;
        public Vector3 HomeOrigin;
        public VillagerSurvival _survival = new();

        public Homestead GetHomestead() => _homestead;
        public VillagerSurvival GetSurvival() => _survival;
    }

    /// <summary>A house that villagers live in.</summary>
    public class Homestead : MonoBehaviour
    {
        public Il2CppCollections.List<ITaskAgent> _taskAgents = new();

        public void AddResident(Villager villager)
        {
            if (villager == null || _taskAgents.Contains(villager)) return;
            _taskAgents.Add(villager);
            villager._homestead = this;
            villager.HomeOrigin = transform.position;
        }
    }

    /// <summary>An agent's use of an interaction (sleeping in a bed, working at a bench).</summary>
    public class InteractionSession : Il2CppSystem.Object
    {
        public IInteractionAgent Agent;
    }

    /// <summary>A spot on a structure that agents use; its active sessions are the agents using it.</summary>
    public class Interaction : MonoBehaviour
    {
        public Il2CppCollections.List<InteractionSession> _activeSessions = new();

        /// <summary>An agent starts using the interaction and is put on its spot.</summary>
        public InteractionSession Begin(IInteractionAgent agent)
        {
            var session = new InteractionSession { Agent = agent };
            _activeSessions.Add(session);
            if (agent is Character character) character.MatchTarget(transform, true);
            return session;
        }
    }

    /// <summary>The villagers of the world, and the loading of them from a save.</summary>
    public class PopulationManager : MonoBehaviour
    {
        public Il2CppCollections.List<Villager> _villagers = new();
        public bool IsLoading;
        /// <summary>Raised when a villager is lost; during a load, when one in the save could not be placed.</summary>
        public Il2CppSystem.Action OnVillagerLost;

        private void Awake() => GameManagers.Register(this);

        public Il2CppCollections.List<Villager> GetAllVillagers() => _villagers;

        public void AddVillager(Villager villager)
        {
            if (villager != null && !_villagers.Contains(villager)) _villagers.Add(villager);
        }

        /// <summary>Loads the population: every villager in the save is looked up by name; one
        /// that is no longer in the world is dropped and reported as lost.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeserializeAsync(string[] savedVillagerNames)
        {
            IsLoading = true;
            try
            {
                foreach (var saved in savedVillagerNames ?? Array.Empty<string>())
                {
                    bool found = false;
                    for (int i = 0; i < _villagers.Count && !found; i++)
                        found = _villagers[i] != null && _villagers[i].GetName() == saved;
                    if (!found) OnVillagerLost?.Invoke();
                }
            }
            finally { IsLoading = false; }
        }
    }
}

namespace SSSGame.AI
{
    /// <summary>Moves a creature: Warp puts it at a point at once.</summary>
    public class CreatureController : MonoBehaviour
    {
        public void Warp(Vector3 position) => transform.position = position;
    }
}

namespace SSSGame
{
    /// <summary>An animal kept in a pen.</summary>
    public class Pet : Character
    {
        public SSSGame.AI.CreatureController _AIController;
        public bool _inKennel;
        public Kennel _kennel;
    }

    /// <summary>A pet owned by a kennel.</summary>
    public class OwnedPet : Il2CppSystem.Object
    {
        public Pet pet;
    }

    /// <summary>An animal pen: the animals it owns and those it hosts.</summary>
    public class Kennel : MonoBehaviour
    {
        public Il2CppCollections.List<OwnedPet> _ownedPets = new();
        public Il2CppCollections.List<Pet> _hostedPets = new();

        public void Own(Pet pet)
        {
            _ownedPets.Add(new OwnedPet { pet = pet });
            pet._kennel = this;
            pet._inKennel = true;
        }
    }
}

namespace SSSGame.Network
{
    /// <summary>The network session; the master is the host.</summary>
    public class NetworkSession : MonoBehaviour
    {
        public bool isMaster;
    }
}

namespace SSSGame
{
    /// <summary>The players in the session.</summary>
    public class PlayerManager : MonoBehaviour
    {
        public Il2CppCollections.List<Character> players = new();
        public int JoinedPlayerCount => players.Count;
    }
}
