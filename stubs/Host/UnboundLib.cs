// Stand-in for UnboundLib (menus, handshake, left-room event, game-mode hooks, networked RPCs and
// the menu builder) so the mod runs here. The host-side calls (RunHandshake, LeaveRoom,
// TriggerHook) play the game's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    public static class Unbound
    {
        private static readonly Dictionary<string, Action> _handshakes = new Dictionary<string, Action>();
        private static GameObject _modOptions;

        /// <summary>The mod-options screen that registered menus are built under.</summary>
        public static GameObject ModOptions
        {
            get
            {
                if (_modOptions == null)
                {
                    _modOptions = new GameObject("ModOptions");
                    UnityEngine.Object.DontDestroyOnLoad(_modOptions);
                }
                return _modOptions;
            }
        }

        public static event Action OnLeftRoom;

        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject parent = null, bool showInPauseMenu = false)
        {
            GameObject menu = Utils.UI.MenuHandler.CreateMenu(name, buttonAction, parent ?? ModOptions, parentForMenu: parent ?? ModOptions);
            guiAction(menu);
        }

        public static void RegisterHandshake(string modId, Action callback) => _handshakes[modId] = callback;

        /// <summary>Host-side: a player joins and every mod's handshake runs.</summary>
        public static void RunHandshake()
        {
            foreach (Action callback in _handshakes.Values.ToArray()) callback();
        }

        /// <summary>Host-side: this client leaves its room.</summary>
        public static void LeaveRoom()
        {
            PhotonNetwork.InRoom = false;
            OnLeftRoom?.Invoke();
        }
    }
}

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler { }

    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart";
        public const string HookRoundStart = "RoundStart";
        public const string HookPointStart = "PointStart";
        public const string HookBattleStart = "BattleStart";
        public const string HookPointEnd = "PointEnd";
        public const string HookRoundEnd = "RoundEnd";
        public const string HookPickEnd = "PickEnd";
        public const string HookGameEnd = "GameEnd";
    }

    public static class GameModeManager
    {
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> _hooks
            = new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (!_hooks.TryGetValue(key, out var list)) _hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        /// <summary>Host-side: the game mode reaches this hook and runs each coroutine to its end.</summary>
        public static void TriggerHook(string key)
        {
            if (!_hooks.TryGetValue(key, out var list)) return;
            // Runs every hook through at once with a null handler and returns nothing; in
            // UnboundLib TriggerHook is itself a coroutine that the game mode yields on, and each
            // hook gets the current handler.
            foreach (var action in list.ToArray()) RunToEnd(action(null));
        }

        private static void RunToEnd(IEnumerator routine)
        {
            // Waits such as WaitForSeconds are passed over without waiting, so all of a hook's
            // timed steps happen within this one call.
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested) RunToEnd(nested);
        }
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute { }

    public static class NetworkingManager
    {
        /// <summary>Every RPC sent: the method's name and its arguments.</summary>
        public static readonly List<(string method, object[] args)> Sent = new List<(string, object[])>();

        /// <summary>Runs the [UnboundRPC] method on this machine, which stands for every client.</summary>
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            // Runs the method only on this machine, at once, and records the call; UnboundLib
            // sends it over Photon so that every client in the room runs it.
            MethodInfo m = targetType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null || m.GetCustomAttribute<UnboundRPC>() == null)
                throw new MissingMethodException(targetType.Name, methodName);
            Sent.Add((methodName, data));
            m.Invoke(null, data);
        }
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        /// <summary>Each control is a GameObject named by its label under the menu it is in.</summary>
        private static GameObject Control(string text, GameObject parent)
        {
            var go = new GameObject(text);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uiText, int fontSize = 60, bool forceUpper = true, Color? color = null)
        {
            GameObject go = Control(text, parent);
            uiText = go.AddComponent<TextMeshProUGUI>();
            uiText.text = forceUpper ? text.ToUpper() : text;
            uiText.fontSize = fontSize;
            uiText.color = color ?? Color.white;
            return go;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction = null, int fontSize = 60, bool forceUpper = true, Color? color = null)
        {
            GameObject go = CreateText(text, parent, out _, fontSize, forceUpper, color);
            var toggle = go.AddComponent<Toggle>();
            toggle.isOn = value;
            if (onValueChangedAction != null) toggle.onValueChanged.AddListener(onValueChangedAction);
            return go;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction = null, int fontSize = 60, bool forceUpper = true, Color? color = null)
        {
            GameObject go = CreateText(text, parent, out _, fontSize, forceUpper, color);
            var button = go.AddComponent<Button>();
            if (onClickAction != null) button.onClick.AddListener(onClickAction);
            return go;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue,
            UnityAction<float> onValueChangedAction, out Slider slider, bool wholeNumbers = false, Color? sliderColor = null)
        {
            GameObject go = CreateText(text, parent, out _, fontSize);
            slider = go.AddComponent<Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = wholeNumbers;
            slider.value = defaultValue;
            slider.onValueChanged.AddListener(onValueChangedAction);
            return go;
        }

        /// <summary>Adds a button that opens a new menu, and returns that menu.</summary>
        public static GameObject CreateMenu(string text, UnityAction onClickAction, GameObject parent = null, int size = 60, bool forceUpper = true,
            bool forceUpperSubmenu = false, GameObject parentForMenu = null)
        {
            var menu = new GameObject(text + " Menu");
            if (parentForMenu != null) menu.transform.SetParent(parentForMenu.transform, false);
            if (parent != null)
                CreateButton(text, parent, () => { menu.SetActive(true); onClickAction?.Invoke(); }, size, forceUpper);
            return menu;
        }
    }
}
