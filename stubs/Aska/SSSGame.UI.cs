// Stand-in for the game's picking and UI (SSSGame, SSSGame.Render, SSSGame.UI): the picking manager that highlights
// what the crosshair is on, the structures' interaction handle, the notification menu and the
// yes/no confirmation menu. Plain managed versions of the members the plug-in calls.
using System.Collections.Generic;
using SandSailorStudio.Localization;
using SandSailorStudio.UI;
using UnityEngine;

namespace SSSGame.Render
{
    /// <summary>Anything the crosshair can highlight.</summary>
    public class Pickable : MonoBehaviour { }

    /// <summary>Each frame, casts a ray from the middle of the main camera's view and selects the
    /// pickable whose collider it hits first within reach.</summary>
    public class PickingManager : MonoBehaviour
    {
        public float reach = 12f;
        public Pickable SelectedPickable { get; private set; }

        private void Update()
        {
            SelectedPickable = null;
            var camera = Camera.main;
            if (camera == null) return;
            if (Physics.Raycast(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out RaycastHit hit, reach))
                SelectedPickable = hit.collider.GetComponentInParent<Pickable>();
        }
    }
}

namespace SSSGame
{
    /// <summary>The handle a structure's pickable parts carry to name their structure.</summary>
    public class StructureInteraction : MonoBehaviour
    {
        public Structure structure;
        public Structure GetStructure() => structure != null ? structure : GetComponentInParent<Structure>();
    }

    public enum NotificationType
    {
        Info,
        Warning
    }

    /// <summary>The game's notification strip: each message shown is kept with its type and the time
    /// it came.</summary>
    public class NotificationMenu : Menu
    {
        public sealed class Notification
        {
            public NotificationType Type;
            public string Text;
            public float Time;
        }

        public static readonly List<Notification> Shown = new();

        public static void Display(NotificationType type, ref string text, bool localize)
        {
            if (localize && LocalizationManager.Instance != null) text = LocalizationManager.Instance.Loc(text, false);
            Shown.Add(new Notification { Type = type, Text = text, Time = UnityEngine.Time.unscaledTime });
        }
    }
}

namespace SSSGame.UI
{
    /// <summary>The game's yes/no menu. Return confirms; Esc (unless barred) cancels.</summary>
    public class ConfirmActionMenu : Menu
    {
        public class ConfirmActionMenuParameters : Il2CppSystem.Object
        {
            public string Title;
            public string Message;
            public string ConfirmMessage;
            public string CancelMessage;
            public bool CloseOnConfirm;
            public bool HideCancelButton;
            public bool DontCloseOnEscape;
            public Il2CppSystem.Action<ConfirmActionMenu> OnConfirm;
            public Il2CppSystem.Action<ConfirmActionMenu> OnCancel;
        }

        public ConfirmActionMenuParameters Parameters { get; private set; }
        /// <summary>The texts as shown: localized title, message and the two button captions.</summary>
        public string TitleText, MessageText, ConfirmText, CancelText;

        public override void Open(object parameters)
        {
            Parameters = parameters as ConfirmActionMenuParameters;
            if (Parameters == null) return;
            var loc = LocalizationManager.Instance;
            TitleText = loc == null ? Parameters.Title : loc.Loc(Parameters.Title, false);
            MessageText = loc == null ? Parameters.Message : loc.Loc(Parameters.Message, false);
            ConfirmText = loc == null ? Parameters.ConfirmMessage : loc.Loc(Parameters.ConfirmMessage, false);
            CancelText = Parameters.HideCancelButton ? null : loc == null ? Parameters.CancelMessage : loc.Loc(Parameters.CancelMessage, false);
        }

        public void Confirm()
        {
            var p = Parameters;
            p?.OnConfirm?.Invoke(this);
            if (p == null || p.CloseOnConfirm) MenuManager.Instance?.CloseMenu(this);
        }

        public void Cancel()
        {
            Parameters?.OnCancel?.Invoke(this);
            MenuManager.Instance?.CloseMenu(this);
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Return)) Confirm();
        }
    }
}
