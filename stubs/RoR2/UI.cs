// Stand-in for the game's interface and client pieces: the select screen's skill strips, hover texts, crosshair requests, screen fade, camera rig, client start, console variables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.UI
{
    /// <summary>Writes its token's text, in the current language, into the text on its object.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        string _token;
        public string token { get => _token; set { _token = value; Apply(); } }

        void Start() => Apply();

        void Apply()
        {
            var text = GetComponent<TMP_Text>();
            if (text && _token != null) text.text = Language.GetString(_token);
        }
    }

    /// <summary>A button whose hover panel shows a language text.</summary>
    public class HGButton : MonoBehaviour
    {
        public LanguageTextMeshController hoverLanguageTextMeshController;
    }

    /// <summary>
    /// The survivor select screen: one strip per skill slot of the chosen survivor's body, each a
    /// button whose hover panel RebuildStrip fills with the slot's skill description.
    /// </summary>
    public class CharacterSelectController : MonoBehaviour
    {
        public float hoverTextWidth = 300f;
        public float hoverFontSize = 16f;

        readonly List<(RectTransform strip, GenericSkill slot)> _strips = new();

        public void SelectSurvivor(SurvivorDef survivorDef)
        {
            foreach (var (strip, _) in _strips) if (strip) Destroy(strip.gameObject);
            _strips.Clear();
            if (!survivorDef || !survivorDef.bodyPrefab) return;
            foreach (var slot in survivorDef.bodyPrefab.GetComponents<GenericSkill>())
            {
                if (!slot.skillFamily) continue;
                var strip = BuildStrip(slot);
                _strips.Add((strip, slot));
                RebuildStrip(strip);
            }
        }

        RectTransform BuildStrip(GenericSkill slot)
        {
            var strip = new GameObject("SkillStrip " + slot.skillName, typeof(RectTransform)).GetComponent<RectTransform>();
            strip.SetParent(transform, false);
            var button = strip.gameObject.AddComponent<HGButton>();
            var panel = new GameObject("HoverPanel", typeof(RectTransform)).GetComponent<RectTransform>();
            panel.SetParent(strip, false);
            panel.sizeDelta = new Vector2(hoverTextWidth, 0f);
            var textRect = new GameObject("HoverText", typeof(RectTransform)).GetComponent<RectTransform>();
            textRect.SetParent(panel, false);
            textRect.anchorMin = new Vector2(0f, 0f);
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.sizeDelta = Vector2.zero;
            var text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = hoverFontSize;
            button.hoverLanguageTextMeshController = textRect.gameObject.AddComponent<LanguageTextMeshController>();
            return strip;
        }

        /// <summary>Points the strip's hover text at its slot's chosen skill description.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RebuildStrip(RectTransform skillStrip)
        {
            var entry = _strips.Find(s => s.strip == skillStrip);
            var def = entry.slot && entry.slot.skillFamily ? entry.slot.skillFamily.defaultSkillDef : null;
            var controller = skillStrip.GetComponent<HGButton>().hoverLanguageTextMeshController;
            if (controller && def) controller.token = def.skillDescriptionToken;
        }
    }

    /// <summary>Crosshair swaps bodies ask for; the request lasts until disposed.</summary>
    public static class CrosshairUtils
    {
        public enum OverridePriority { Skill }

        public class OverrideRequest : IDisposable
        {
            public void Dispose() => requests.Remove(this);
        }

        static readonly List<OverrideRequest> requests = new();

        public static OverrideRequest RequestOverrideForBody(CharacterBody body, GameObject crosshairPrefab, OverridePriority priority)
        {
            var request = new OverrideRequest();
            requests.Add(request);
            return request;
        }
    }
}

namespace RoR2
{
    /// <summary>The screen fade, 1 black to 0 clear; the host sets it.</summary>
    public static class FadeToBlackManager
    {
        public static float fadeAmount;
        public static float GetFadeAmount() => fadeAmount;
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    /// <summary>The camera a player looks through, moved by its camera mode.</summary>
    public class CameraRigController : MonoBehaviour
    {
        public CameraModes.CameraModeBase cameraMode;
        CameraModes.CameraModeBase.CameraModeContext cameraModeContext;

        void Awake() => cameraModeContext.cameraRigController = this;
    }
}

namespace RoR2.CameraModes
{
    public class CameraModeBase
    {
        public struct CameraModeContext
        {
            public CameraRigController cameraRigController;
        }

        /// <summary>Puts the rig where the given camera state is.</summary>
        public virtual void MatchState(ref CameraModeContext context, ref CameraState cameraStateToMatch)
        {
            var rig = context.cameraRigController;
            if (!rig) return;
            rig.transform.SetPositionAndRotation(cameraStateToMatch.position, cameraStateToMatch.rotation);
        }
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public static event Action<NetworkClient> onStartClientGlobal;
        /// <summary>The host calls this when its local client starts.</summary>
        public static void InvokeOnStartClient(NetworkClient client) => onStartClientGlobal?.Invoke(client);
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        public readonly string name;
        string _value;
        public BaseConVar(string name, string defaultValue) { this.name = name; _value = defaultValue; }
        public string GetString() => _value;
        public void SetString(string newValue) => _value = newValue;
    }
}

namespace RoR2
{
    /// <summary>The game console: its variables by name.</summary>
    public class Console
    {
        public static Console instance { get; set; }
        readonly Dictionary<string, ConVar.BaseConVar> _convars = new();
        public void RegisterConVar(ConVar.BaseConVar conVar) => _convars[conVar.name] = conVar;
        public ConVar.BaseConVar FindConVar(string name) => name != null && _convars.TryGetValue(name, out var c) ? c : null;
    }
}
