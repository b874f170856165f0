// Stand-in for the game's interface: Localization ($token words per language), the console and
// its spawn command, chat and text input, the HUD with its radial menu, the minimap's pins, centre
// messages and the game camera (follow and shake).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public Localization() { instance = this; }

    private void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Replaces each $token with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? string.Empty, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    /// <summary>Switches language: the words of the previous language are dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        // No words are loaded for the new language, so after this call Localize returns every
        // $token unchanged, whereas the game loads the chosen language's translations here.
        m_words.Clear();
        return true;
    }

    public string GetSelectedLanguage() => m_language;
}

public class Terminal : MonoBehaviour
{
    public static event Action<string> Printed;
    public readonly List<string> m_chatBuffer = new List<string>();

    public void Print(string text)
    {
        m_chatBuffer.Add(text);
        Printed?.Invoke(text);
    }

    /// <summary>Runs a console command. The game's own command here is "spawn &lt;prefab&gt; [amount]".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored, so spawn always runs, whereas the game refuses cheat
        // commands such as spawn unless cheats are enabled; spawn is the only command known here,
        // and any other prints Unknown command.
        string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase))
        {
            if (!silentFail) Print("Unknown command: " + args[0]);
            return;
        }
        GameObject prefab = args.Length > 1 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (!prefab)
        {
            Print(args.Length > 1 ? "Missing object " + args[1] : "Usage: spawn <prefab> [amount]");
            return;
        }
        int amount = args.Length > 2 && int.TryParse(args[2], out int n) ? Math.Max(1, n) : 1;
        Player player = Player.m_localPlayer;
        Vector3 position = player ? player.transform.position + player.transform.forward * 2f + Vector3.up : Vector3.zero;
        for (int i = 0; i < amount; i++) Instantiate(prefab, position + Vector3.right * i, Quaternion.identity);
        Print("Spawning object " + prefab.name);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class BuildHud
{
    public bool SearchFieldFocused { get; set; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildHud m_buildUi = new BuildHud();
    private RadialBase m_radialMenu;

    private void Awake()
    {
        instance = this;
        m_radialMenu = GetComponentInChildren<RadialBase>(true);
    }

    public static bool InRadial() => instance && instance.m_radialMenu && instance.m_radialMenu.Active;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    public bool m_inTextInput;
    private void Awake() => instance = this;
    public static bool InTextInput() => instance && instance.m_inTextInput;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        // ownerID is ignored and m_icon stays null here, whereas the game picks the pin's icon
        // from its type.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public static event Action<string> Shown;
    public readonly List<string> m_messages = new List<string>();
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        // The message type is ignored, so TopLeft and Center messages go to the same list and
        // event, whereas the game shows them in different places on screen.
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_messages.Add(shown);
        Shown?.Invoke(shown);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_shake;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) <= range) m_shake = Mathf.Max(m_shake, strength);
    }

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    /// <summary>Sits behind and above the local player along its look direction, bobbing by the shake, which fades.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Vector3 look = player.GetLookDir();
        transform.position = player.transform.position + Vector3.up * 2f - look * 4f;
        transform.rotation = Quaternion.LookRotation(look, Vector3.up);
        if (m_shake <= 0f) return;
        transform.position += Vector3.up * (m_shake * 0.1f * (Engine.FrameCount % 2 == 0 ? 1f : -1f));
        m_shake = Mathf.Max(0f, m_shake - dt);
    }
}

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    /// <summary>The stand-in's radial menu has no animations, so there is never one to end.</summary>
    public class RadialAnimationManager
    {
        public void EndAll() { }
    }

    /// <summary>
    /// The radial menu: Open hands it a config that builds its elements; each Update picks the element
    /// in the mouse direction (clockwise from the top), runs it on confirm and closes when asked.
    /// </summary>
    public class RadialBase : MonoBehaviour
    {
        public Func<Vector2> GetMouseDirection;
        public Func<bool> GetConfirm;
        public Func<bool> GetClose;
        private RadialMenuElement m_selected;
        private ElementInfo m_elementInfo;
        private readonly RadialAnimationManager m_animationManager = new RadialAnimationManager();
        private List<RadialMenuElement> m_elements = new List<RadialMenuElement>();

        public IRadialConfig CurrentConfig { get; private set; }
        public RadialMenuElement Selected => m_selected;
        public Vector2 InfoPosition => new Vector2(960f, 540f);
        public bool Active { get; private set; }
        public bool CanOpen { get; set; } = true;
        public IReadOnlyList<RadialMenuElement> Elements => m_elements;

        private void Awake() => m_elementInfo = GetComponentInChildren<ElementInfo>(true);

        public void Open(IRadialConfig config)
        {
            if (!CanOpen || config == null) return;
            CurrentConfig = config;
            Active = true;
            m_selected = null;
            config.InitRadialConfig(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            foreach (RadialMenuElement old in m_elements) if (old && !elements.Contains(old)) Destroy(old.gameObject);
            m_elements = new List<RadialMenuElement>(elements);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!Active) return;
            if (GetClose != null && GetClose())
            {
                Close();
                return;
            }
            Vector2 direction = GetMouseDirection != null ? GetMouseDirection() : default;
            if (direction.magnitude > 0.5f && m_elements.Count > 0)
            {
                double angle = (Math.Atan2(direction.x, direction.y) * 180.0 / Math.PI + 360.0) % 360.0;
                m_selected = m_elements[(int)Math.Round(angle / (360.0 / m_elements.Count)) % m_elements.Count];
            }
            if (m_elementInfo)
            {
                if (m_selected) m_elementInfo.Set(m_selected, m_animationManager);
                else m_elementInfo.Set(CurrentConfig, true);
            }
            if (m_selected && GetConfirm != null && GetConfirm())
            {
                RadialMenuElement chosen = m_selected;
                if (chosen.Interact != null && chosen.Interact() && chosen.CloseOnInteract != null && chosen.CloseOnInteract()) Close();
            }
        }

        public void Close(bool instant = false)
        {
            Active = false;
            m_selected = null;
        }
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; protected set; } = string.Empty;
        public string Description { get; protected set; } = string.Empty;
        public Image Icon;
        public Func<bool> Interact;
        public Func<bool> CloseOnInteract;
    }

    public class EmptyElement : RadialMenuElement
    {
        public void Init()
        {
            Interact = () => false;
            CloseOnInteract = () => true;
        }
    }

    /// <summary>An element that opens another config in the same radial menu.</summary>
    public class GroupElement : RadialMenuElement
    {
        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            Name = config.LocalizedName;
            Description = config.LocalizedName;
            if (Icon) Icon.sprite = config.Sprite;
            Interact = () =>
            {
                radial.Open(config);
                return true;
            };
            CloseOnInteract = () => false;
        }
    }

    public class RadialData : ScriptableObject
    {
        public static RadialData SO;
        public EmptyElement EmptyElement;
        public GroupElement GroupElement;
        public float ElementInfoRadius = 150f;
    }

    public static class RadialConfigHelper
    {
        /// <summary>Mouse controls: direction from the centre, left click confirms, Escape closes.</summary>
        public static void SetXYControls(RadialBase radial)
        {
            radial.GetMouseDirection = () => ((Vector2)Input.mousePosition - radial.InfoPosition).normalized;
            radial.GetConfirm = () => Input.GetMouseButtonUp(0);
            radial.GetClose = () => Input.GetKeyDown(KeyCode.Escape);
        }
    }

    /// <summary>The centre panel: shows the selected element, or the open config's name.</summary>
    public class ElementInfo : MonoBehaviour
    {
        public Image BackgroundImage { get; private set; }
        public float Alpha { get; set; }
        public float BGAlpha { get; set; }
        public float Radius { get; set; }
        public string Title { get; private set; } = string.Empty;

        private void Awake() => BackgroundImage = GetComponentInChildren<Image>(true);
        public void Set(RadialMenuElement element, RadialAnimationManager animation) => Title = element.Name;
        public void Set(IRadialConfig config, bool showName) => Title = showName && config != null ? config.LocalizedName : string.Empty;
    }

    /// <summary>The game's main wheel. Its own entries are not part of the stand-in.</summary>
    public class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => "Menu";
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            RadialConfigHelper.SetXYControls(radial);
            radial.ConstructRadial(new List<RadialMenuElement>());
        }
    }
}
