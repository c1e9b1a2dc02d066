// Stand-in for the game's SandSailorStudio framework: the manager registry, the menu stack, the
// localizer, attribute modifiers, render shapes and item infos. Plain managed versions of what the
// plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SandSailorStudio
{
    /// <summary>The game's registry of its world managers; a manager registers itself when it wakes.</summary>
    public static class GameManagers
    {
        private static readonly List<object> Managers = new();

        public static void Register(object manager)
        {
            if (!Managers.Contains(manager)) Managers.Add(manager);
        }

        public static bool TryGet<T>(out T manager) where T : class
        {
            Managers.RemoveAll(m => m is UnityEngine.Object o && o == null);
            foreach (var m in Managers)
                if (m is T found) { manager = found; return true; }
            manager = null;
            return false;
        }
    }
}

namespace SandSailorStudio.UI
{
    /// <summary>A menu on the game's menu stack.</summary>
    public class Menu : MonoBehaviour
    {
        public bool IsActive => this != null && gameObject.activeInHierarchy;

        /// <summary>Fills the opened menu from its parameters; each menu type reads its own.</summary>
        public virtual void Open(object parameters) { }
    }

    /// <summary>The game's menu stack: opens menu prefabs as copies, closes them, knows the prefabs.</summary>
    public class MenuManager : MonoBehaviour
    {
        public static MenuManager Instance { get; private set; }

        public List<Menu> prefabs = new();
        private readonly List<Menu> _stack = new();

        public int MenuStackCount => _stack.Count;
        public Menu TopMenu => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public T GetPrefab<T>() where T : Menu
        {
            foreach (var prefab in prefabs)
                if (prefab is T found) return found;
            return null;
        }

        public Menu OpenMenuPrefab(Menu prefab, object parameters)
        {
            if (prefab == null) return null;
            var menu = UnityEngine.Object.Instantiate(prefab.gameObject, transform).GetComponent<Menu>();
            menu.gameObject.SetActive(true);
            _stack.Add(menu);
            menu.Open(parameters);
            return menu;
        }

        public void CloseMenu(Menu menu)
        {
            if (menu == null || !_stack.Remove(menu)) return;
            UnityEngine.Object.Destroy(menu.gameObject);
        }
    }
}

namespace SandSailorStudio.Localization
{
    /// <summary>The game's text table: a key gives its text; an unknown key comes back as written.</summary>
    public class LocalizationManager : MonoBehaviour
    {
        public static LocalizationManager Instance { get; private set; }
        public Dictionary<string, string> texts = new();

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public string Loc(string key, bool warnIfMissing)
        {
            if (key == null) return null;
            return texts.TryGetValue(key, out var text) ? text : key;
        }
    }
}

namespace SandSailorStudio.Attributes
{
    /// <summary>A modifier on a score attribute that applies a custom operation.</summary>
    public class CustomOperationAttributeModifier : Il2CppSystem.Object
    {
        public float value;
    }
}

namespace SandSailorStudio.Render
{
    public enum SDFShape
    {
        Sphere = 0,
        Box = 1
    }
}

namespace SandSailorStudio.Inventory
{
    /// <summary>The description of an item type.</summary>
    public class ItemInfo : ScriptableObject
    {
        public string displayName;
        public string Name => string.IsNullOrEmpty(displayName) ? name : displayName;
    }
}
