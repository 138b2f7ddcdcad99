/*
 * Configures the carry rules as a BepInEx plugin and applies its Harmony patches. Awake first
 * wipes a config file written under another version, then binds bilingual settings, and patches
 * the game and the optional MenuLib UI methods only when the mod is enabled. Static getters expose
 * the settings. For guests in a Photon room they return the host's cached values, so every client
 * follows the host's rules. Each setting is recorded as a CfgI18N entry. MenuLib postfixes match
 * newly created widgets to those entries, relabel them in the chosen language, and keep weak
 * references so a language switch can relabel them again. Avatar and death-head lifecycle
 * postfixes create or reset the runtime behaviour object and clear carry state.
 */
namespace LordaBex;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TMPro;

/// <summary>插件主类，负责配置项定义以及 Harmony 补丁的应用。</summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID also names the Harmony instance created in Awake, so every patch applied there
    /// belongs to this ID.
    /// </summary>
    public const string PluginGuid = "elrotia.carryfriend";
    public const string PluginName = "CarryFriend";
    public const string PluginVersion = "1.0.4";

    /// <summary>
    /// Both are set at the start of Awake. The static MenuLib helpers below log through Log, so
    /// they must not run before that.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    /// <summary>
    /// These stay null until BindConfig runs. Every getter below checks for null and falls back to
    /// a hard-coded value, so the getters are callable earlier.
    /// </summary>
    private static ConfigEntry<bool> _cfgModEnabled;
    private static ConfigEntry<DisplayLanguage> _cfgLanguage;
    private static ConfigEntry<float> _cfgRequiredHoldTime;
    private static ConfigEntry<int> _cfgMaxCarryCount;
    private static ConfigEntry<float> _cfgCarryHeight;
    private static ConfigEntry<CarryPosition> _cfgCarryPosition;

    // “最大背负数量”滑条上限（20 = 游戏最大人数；设为 20 即等效不限制）。
    public const int MaxCarryCountCeiling = 20;

    // 房主的单人最大背负人数，房客使用此主机同步值。
    public static int HostMaxCarryCount = MaxCarryCountCeiling;

    // 房主的读条时长（秒），房客使用此主机同步值。
    public static float HostRequiredHoldTime = 0.6f;

    // 房主的背起垂直高度（米），房客使用此主机同步值。
    public static float HostCarryHeight = 2.3f;

    // 房主的背起位置，房客使用此主机同步值。
    public static CarryPosition HostCarryPosition = CarryPosition.垂直背起;

    public static System.Collections.Generic.Dictionary<int, float> TumbleEnforceTimers = new System.Collections.Generic.Dictionary<int, float>();
    /// <summary>
    /// Reflection handles for private game fields, looked up by name when the class is initialised.
    /// Each Ref_ accessor reads or writes the field on a given instance directly, instead of going
    /// through FieldInfo.GetValue.
    /// </summary>
    public static FieldInfo F_TumblePhysGrabObject = AccessTools.Field(typeof(PlayerTumble), "physGrabObject");
    public static AccessTools.FieldRef<PlayerTumble, PhysGrabObject> Ref_TumblePhysGrabObject = AccessTools.FieldRefAccess<PlayerTumble, PhysGrabObject>("physGrabObject");
    public static FieldInfo F_TumbleRb = AccessTools.Field(typeof(PlayerTumble), "rb");
    public static AccessTools.FieldRef<PlayerTumble, Rigidbody> Ref_TumbleRb = AccessTools.FieldRefAccess<PlayerTumble, Rigidbody>("rb");
    public static FieldInfo F_WingsCurrentState = AccessTools.Field(typeof(ItemUpgradePlayerTumbleWingsLogic), "currentState");
    public static FieldInfo F_PhysGrabObjectImpactDetector = AccessTools.Field(typeof(PhysGrabObject), "impactDetector");
    public static AccessTools.FieldRef<PhysGrabObject, PhysGrabObjectImpactDetector> Ref_PhysGrabObjectImpactDetector = AccessTools.FieldRefAccess<PhysGrabObject, PhysGrabObjectImpactDetector>("impactDetector");
    public delegate void ImpactDisableDelegate(PhysGrabObjectImpactDetector detector, float duration);
    /// <summary>
    /// Awake fills this in as an open-instance delegate over ImpactDisable(float), so the detector
    /// is passed as the first argument. It stays null if the method is not found, if creation
    /// throws, or if the mod is disabled, so callers must check it before invoking.
    /// </summary>
    public static ImpactDisableDelegate Delegate_ImpactDisable = null;
    public static FieldInfo F_IsLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsLocal = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");
    public static FieldInfo F_DeadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_DeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    public static FieldInfo F_IsDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    public static FieldInfo F_IsTumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsTumbling = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");
    public static FieldInfo F_Tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
    public static AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Ref_Tumble = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    public static FieldInfo F_OverrideTumbleUIDisableTimer = AccessTools.Field(typeof(PlayerTumble), "overrideTumbleUIDisableTimer");
    public static AccessTools.FieldRef<PlayerTumble, float> Ref_OverrideTumbleUIDisableTimer = AccessTools.FieldRefAccess<PlayerTumble, float>("overrideTumbleUIDisableTimer");
    public static FieldInfo F_TumbleOverrideTimer = AccessTools.Field(typeof(PlayerTumble), "tumbleOverrideTimer");
    public static AccessTools.FieldRef<PlayerTumble, float> Ref_TumbleOverrideTimer = AccessTools.FieldRefAccess<PlayerTumble, float>("tumbleOverrideTimer");
    public static FieldInfo F_HealthGrabStaticGrabObject = AccessTools.Field(typeof(PlayerHealthGrab), "staticGrabObject");
    public static AccessTools.FieldRef<PlayerHealthGrab, StaticGrabObject> Ref_HealthGrabStaticGrabObject = AccessTools.FieldRefAccess<PlayerHealthGrab, StaticGrabObject>("staticGrabObject");
    public static FieldInfo F_PhysGrabberGrabbedStaticGrabObject = AccessTools.Field(typeof(PhysGrabber), "grabbedStaticGrabObject");
    public static AccessTools.FieldRef<PhysGrabber, StaticGrabObject> Ref_PhysGrabberGrabbedStaticGrabObject = AccessTools.FieldRefAccess<PhysGrabber, StaticGrabObject>("grabbedStaticGrabObject");
    public static FieldInfo F_PlayerName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
    public static AccessTools.FieldRef<PlayerAvatar, string> Ref_PlayerName = AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");
    public static FieldInfo F_ClientRotation = AccessTools.Field(typeof(PlayerAvatar), "clientRotation");
    public static AccessTools.FieldRef<PlayerAvatar, Quaternion> Ref_ClientRotation = AccessTools.FieldRefAccess<PlayerAvatar, Quaternion>("clientRotation");
    public static FieldInfo F_ClientRotationCurrent = AccessTools.Field(typeof(PlayerAvatar), "clientRotationCurrent");
    public static AccessTools.FieldRef<PlayerAvatar, Quaternion> Ref_ClientRotationCurrent = AccessTools.FieldRefAccess<PlayerAvatar, Quaternion>("clientRotationCurrent");

    public static FieldInfo F_PhysGrabberGrabbed = AccessTools.Field(typeof(PhysGrabber), "grabbed");
    public static AccessTools.FieldRef<PhysGrabber, bool> Ref_PhysGrabberGrabbed = AccessTools.FieldRefAccess<PhysGrabber, bool>("grabbed");

    public static FieldInfo F_PhysGrabberGrabbedPhysGrabObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
    public static AccessTools.FieldRef<PhysGrabber, PhysGrabObject> Ref_PhysGrabberGrabbedPhysGrabObject = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");

    public static FieldInfo F_PhysGrabberGrabbedObject = AccessTools.Field(typeof(PhysGrabber), "grabbedObject");

    public static AccessTools.FieldRef<PhysGrabber, Rigidbody> Ref_PhysGrabberGrabbedObject = AccessTools.FieldRefAccess<PhysGrabber, Rigidbody>("grabbedObject");

    public static FieldInfo F_PlayerControllerToggleCrouch = AccessTools.Field(typeof(PlayerController), "toggleCrouch");
    public static AccessTools.FieldRef<PlayerController, bool> Ref_PlayerControllerToggleCrouch = AccessTools.FieldRefAccess<PlayerController, bool>("toggleCrouch");

    public static FieldInfo F_PlayerControllerCrouchOverrideTimer = AccessTools.Field(typeof(PlayerController), "crouchOverrideTimer");
    public static AccessTools.FieldRef<PlayerController, float> Ref_PlayerControllerCrouchOverrideTimer = AccessTools.FieldRefAccess<PlayerController, float>("crouchOverrideTimer");

    public static FieldInfo F_TumbleIsPlayerInputTriggered = AccessTools.Field(typeof(PlayerTumble), "isPlayerInputTriggered");
    public static AccessTools.FieldRef<PlayerTumble, bool> Ref_TumbleIsPlayerInputTriggered = AccessTools.FieldRefAccess<PlayerTumble, bool>("isPlayerInputTriggered");
    public static AccessTools.FieldRef<PlayerAvatar, Vector3> Ref_ClientPosition = AccessTools.FieldRefAccess<PlayerAvatar, Vector3>("clientPosition");
    public static AccessTools.FieldRef<PlayerAvatar, Vector3> Ref_ClientPositionCurrent = AccessTools.FieldRefAccess<PlayerAvatar, Vector3>("clientPositionCurrent");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsCrouching = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isCrouching");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsSprinting = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isSprinting");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsCrawling = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isCrawling");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsSliding = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isSliding");
    public static AccessTools.FieldRef<PlayerAvatar, bool> Ref_IsMoving = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isMoving");

    // 被背玩家的 PlayerTumble / 刚体缓存。
    internal static readonly Dictionary<int, PlayerTumble> CarriedTumbleCache = new Dictionary<int, PlayerTumble>();
    internal static readonly Dictionary<int, Rigidbody> CarriedAvatarRbCache = new Dictionary<int, Rigidbody>();
    internal static readonly Dictionary<int, Rigidbody> CarriedTumbleRbCache = new Dictionary<int, Rigidbody>();

    // 中文模组关键词 / 环境中文化插件 GUID 表：DetectDefaultLanguage 的启发式判定用。
    private static readonly string[] _chineseModKeywords = { 
        "chinese", "简体", "繁體", "繁体", "汉化", "中文" 
    };

    /// <summary>
    /// Besides the keyword test, an exact case-insensitive GUID match against this list also makes
    /// Chinese the default language.
    /// </summary>
    private static readonly string[] _chineseEnvironmentPluginGuids = { 
        "gravydevsupreme.xunity.autotranslator" 
    };

    // REPOConfig 设置项的双语登记（按 en key / en section 两路索引）。
    // Bind() 时登记，只增不删。
    internal static readonly Dictionary<string, CfgI18N> _cfgByEnSection =
        new Dictionary<string, CfgI18N>(StringComparer.Ordinal);
    /// <summary>
    /// Both indexes overwrite on a repeated key. The section index therefore holds the last entry
    /// registered for each section; for example, D.Rules maps to the Carry Position entry.
    /// </summary>
    internal static readonly Dictionary<string, CfgI18N> _cfgByEnKey =
        new Dictionary<string, CfgI18N>(StringComparer.Ordinal);
    /// <summary>
    /// Keeps registration order. RegisterLiveLabelIfMatched scans in this order when matching
    /// section titles, and RefreshAllI18N walks it on a language change.
    /// </summary>
    private static readonly List<CfgI18N> _cfgI18Ns = new List<CfgI18N>(20);

    /// <summary>
    /// 配置项的双语注册条目。
    /// 每个 Bind 系列方法构造一份，登入 _cfgI18Ns（遍历用）和两个 dict 索引。
    /// </summary>
    internal sealed class CfgI18N
    {
        /// <summary>
        /// Each pair holds English and Chinese text. Only the English section and key name the
        /// actual BepInEx config entry in the file.
        /// </summary>
        public string SectionCN, SectionEN;
        public string KeyCN, KeyEN;
        public string DisplayEN;   // 英文显示名称，为空则用 KeyEN
        public string DescCN, DescEN;
        /// <summary>
        /// The same instance is handed to the ConfigDescription, so ApplyI18N can change what
        /// config managers display without rebinding.
        /// </summary>
        public ConfigurationManagerAttributes Attrs;
        // 仅 readOnly 条目用：UI 显示值的英文/中文
        public string ValueEN, ValueCN;
        /// <summary>
        /// Only BindReadOnly sets this. ApplyI18N uses a non-null value to recognise read-only
        /// entries.
        /// </summary>
        public ConfigEntry<string> ReadOnlyEntry;
    }

    /// <summary>模组总开关，直接读取当前配置值。</summary>
    public static bool IsStaticModEnabled()
    {
        // Returns false before BindConfig has run, so the mod counts as disabled until its
        // settings exist.
        return _cfgModEnabled != null && _cfgModEnabled.Value;
    }

    /// <summary>界面语言：中文 / English。</summary>
    public static bool UseChinese()
    {
        // Returns English until the language entry is bound. This is why BindConfig binds the
        // language before the read-only entries, which call this to choose their value.
        return _cfgLanguage != null && _cfgLanguage.Value == DisplayLanguage.中文;
    }

    /// <summary>读条时长（秒）：房客取主机值。</summary>
    public static float RequiredHoldTime()
    {
        // A guest inside a room reads the host's cached value. The master client, or a player
        // outside any room, reads the local setting, which defaults to 0.6 s before binding.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            return HostRequiredHoldTime;
        return _cfgRequiredHoldTime == null ? 0.6f : _cfgRequiredHoldTime.Value;
    }

    /// <summary>本地配置的单人最大背负数量，未绑定时为 5。</summary>
    public static int MaxCarryCount()
    {
        // The fallback of 5 only applies before BindConfig. Once bound, the default value is
        // MaxCarryCountCeiling.
        if (_cfgMaxCarryCount == null)
            return 5;
        
        return _cfgMaxCarryCount.Value;
    }

    /// <summary>背起位置：房客取主机值。</summary>
    public static CarryPosition CarryPositionMode()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            return HostCarryPosition;
        return _cfgCarryPosition == null ? CarryPosition.垂直背起 : _cfgCarryPosition.Value;
    }

    /// <summary>背起视觉高度（米）：房客取主机值。</summary>
    public static float CarryHeight()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            return HostCarryHeight;
        return _cfgCarryHeight == null ? 2.3f : _cfgCarryHeight.Value;
    }

    /// <summary>是否为“头顶上”模式。</summary>
    public static bool IsHeadTopMode()
        => CarryPositionMode() == CarryPosition.头顶上;

    /// <summary>是否为“环绕飞行”模式。</summary>
    public static bool IsOrbitMode()
        => CarryPositionMode() == CarryPosition.环绕飞行;

    /// <summary>是否为“垂直背起”模式。</summary>
    public static bool IsVerticalLineMode()
        => CarryPositionMode() == CarryPosition.垂直背起;

    /// <summary>是否为“火车队列”模式。</summary>
    public static bool IsTrainMode()
        => CarryPositionMode() == CarryPosition.火车队列;

    /// <summary>是否为“身前怀抱”模式。</summary>
    public static bool IsFrontMode()
        => CarryPositionMode() == CarryPosition.身前怀抱;

    /// <summary>本地配置的单人最大背负人数，钳到 1..20（20 = 不限制）。</summary>
    public static int EffectiveMaxCarryCount()
    {
        int v = MaxCarryCount();
        // For example, a hand-edited value of 0 becomes 1, and 35 becomes 20.
        return Mathf.Clamp(v, 1, MaxCarryCountCeiling);
    }

    /// <summary>主机规则缓存值钳制在 1..20（20=不限制）。</summary>
    public static int EffectiveHostMaxCarryCount()
    {
        return Mathf.Clamp(HostMaxCarryCount, 1, MaxCarryCountCeiling);
    }

    /// <summary>生效的背负上限：房客取主机值，房主/单机取本地配置。</summary>
    public static int EffectiveCarryLimit()
    {
        // Uses the same host/guest split as the other getters. For example, a guest whose cached
        // host count is 25 gets 20 after clamping.
        if (Photon.Pun.PhotonNetwork.InRoom && !Photon.Pun.PhotonNetwork.IsMasterClient)
            return EffectiveHostMaxCarryCount();
        return EffectiveMaxCarryCount();
    }

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        // Must run before BindConfig. It clears and deletes a file from another version, so the
        // entries bound next start from their defaults. A failure inside it is only logged as a
        // warning.
        ResetConfigIfVersionChanged();
        BindConfig();

        // When disabled, nothing is patched, but the settings stay bound so the option can be
        // switched back on in the config file.
        if (!IsStaticModEnabled())
        {
            Logger.LogInfo("CarryFriend v" + PluginVersion + " 已禁用。");
            return;
        }

        try
        {
            var harmony = new Harmony(PluginGuid);

            // 校验 HurtCollider.PlayerHurt 签名，不匹配时禁用伤害拦截。
            try
            {
                // Looks up the exact PlayerHurt(PlayerAvatar) overload and records the outcome in
                // HurtColliderPlayerHurtPatch.PatchValidated before PatchAll runs. A lookup
                // exception also leaves it false.
                MethodInfo playerHurt = AccessTools.Method(typeof(HurtCollider), "PlayerHurt", new[] { typeof(PlayerAvatar) });
                if (playerHurt != null && playerHurt.ReturnType == typeof(void))
                {
                    HurtColliderPlayerHurtPatch.PatchValidated = true;
                    Logger.LogInfo("HurtCollider.PlayerHurt 签名校验通过，伤害拦截已启用。");
                }
                else
                {
                    HurtColliderPlayerHurtPatch.PatchValidated = false;
                    Logger.LogError("HurtCollider.PlayerHurt 签名不匹配（可能游戏已更新），房主撞飞队友伤害拦截已禁用，请更新模组。");
                }
            }
            catch (Exception ex)
            {
                HurtColliderPlayerHurtPatch.PatchValidated = false;
                Logger.LogError("HurtCollider.PlayerHurt 签名校验异常：" + ex.Message);
            }

            // Applies every HarmonyPatch class in this assembly, including the avatar and
            // death-head postfixes below. If this throws, the MenuLib hook and delegate creation
            // are skipped, but Awake still logs its load message.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            TryHookREPOConfig(harmony);

            MethodInfo impactDisable = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "ImpactDisable", new[] { typeof(float) });
            // CreateDelegate throws if the signature does not bind. The outer catch logs that and
            // leaves Delegate_ImpactDisable null.
            if (impactDisable != null)
                Delegate_ImpactDisable = (ImpactDisableDelegate)Delegate.CreateDelegate(typeof(ImpactDisableDelegate), impactDisable);
        }
        catch (Exception ex)
        {
            Logger.LogError("Harmony patch or delegate compilation failed: " + ex.Message);
        }

        Logger.LogInfo("CarryFriend v" + PluginVersion + " 物理重构与多端兼容分拆版已加载（仅在游戏中激活）。");
    }

    private void BindConfig()
    {
        // Computed before binding, but it only takes effect when the config file holds no stored
        // language yet, because Bind keeps any existing value.
        DisplayLanguage defaultLanguage = DetectDefaultLanguage();

        // Bound first because BindReadOnly calls UseChinese to pick the value it writes.
        _cfgLanguage = Bind("A.Mod Info", "A.模组信息", "Carry Friend Language", "语言",
            "Switch display language.", "切换显示语言。", defaultLanguage, null, "Language");
        BindReadOnly("A.Mod Info", "A.模组信息", "Carry Friend Mod Name", "模组名称", PluginName, "背起队友", "Mod Name");
        // Its value is PluginVersion in either language. ReadConfigPluginVersion reads it back on
        // the next start to decide whether to reset the file.
        BindReadOnly("A.Mod Info", "A.模组信息", "Carry Friend Mod Version", "模组版本号", PluginVersion, PluginVersion, "Mod Version");

        _cfgModEnabled = Bind("B.Global", "B.全局设置", "Mod Enabled", "模组启用",
            "Disable to turn off the whole mod.", "关闭后整个模组全部功能失效。", true);

        _cfgRequiredHoldTime = Bind("C.Timers", "C.时间设置", "Interact Hold Duration (s)", "按住E背起时间 (秒)",
            "How long you need to hold Interact (E) to carry a player or head.",
            "按住交互键E背起队友或死尸头部所需的读条时长。", 0.6f);

        // AcceptableValueRange makes BepInEx keep the stored value within 1..20. The getters still
        // clamp in case this entry is unbound.
        _cfgMaxCarryCount = Bind("D.Rules", "D.规则设置", "Max Carry Count", "最大背负数量",
            "Maximum number of players a single person can carry (1-20; 20 = unlimited, matching the game's max player count). Managed by Host.",
            "单人同时背负的最大数量 (1-20；20 = 不限制，即游戏最大人数)。由房主控制生效。",
            MaxCarryCountCeiling, new AcceptableValueRange<int>(1, MaxCarryCountCeiling));

        _cfgCarryHeight = Bind("D.Rules", "D.规则设置", "Carry Height", "背起垂直高度",
            "Unified vertical mounting height (in meters) for all carry positions (Back / Head Top / Orbit / Vertical Line / Train / Front), measured upward from the carrier's center. Managed by Host.",
            "所有悬挂位置（背上 / 头顶上 / 环绕飞行 / 垂直背起 / 火车队列 / 身前怀抱）共用的统一挂载垂直高度（米），从背人者中心竖直向上计算。由房主控制生效。",
            2.3f, new AcceptableValueRange<float>(0.1f, 20f));

        _cfgCarryPosition = Bind("D.Rules", "D.规则设置", "Carry Position", "悬挂位置",
            "Where carried players are mounted. Back: behind the carrier. Head Top: stacked vertically above the head. Orbit: start above head then circle around. Vertical Line: lined up horizontally left-right at head height. Train: lined up in a row behind the carrier. Front: spread left-right in front of the carrier. Managed by Host.",
            "被背载队友的悬挂位置。背上：挂在背人者正后方。头顶上：从头顶正中心垂直向上逐个堆叠。环绕飞行：起始在头顶上，其余绕背人者水平环绕。垂直背起：在头顶高度沿左右水平一字排开。火车队列：在正后方一字排开。身前怀抱：在正前方左右铺开。由房主控制生效。",
            CarryPosition.垂直背起, null, "Carry Position");

        // Switching the language re-applies every entry's attributes and relabels any MenuLib
        // widgets already created.
        if (_cfgLanguage != null)
            _cfgLanguage.SettingChanged += (sender, args) => RefreshAllI18N();
    }

    /// <summary>检测到中文模组或中文化插件时默认中文，否则英文。</summary>
    private static DisplayLanguage DetectDefaultLanguage()
    {
        try
        {
            // The first plugin whose GUID or name contains any keyword (case-insensitive), or
            // whose GUID equals a listed one, selects Chinese. Otherwise, or if reading the plugin
            // list throws, the result is English.
            foreach (KeyValuePair<string, PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                // A null GUID or missing metadata becomes an empty string, so IndexOf is never
                // called on null.
                string guid = kv.Key ?? string.Empty;
                string name = kv.Value?.Metadata?.Name ?? string.Empty;

                foreach (string keyword in _chineseModKeywords)
                {
                    if (guid.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        return DisplayLanguage.中文;
                }

                foreach (string envGuid in _chineseEnvironmentPluginGuids)
                {
                    if (string.Equals(guid, envGuid, StringComparison.OrdinalIgnoreCase))
                        return DisplayLanguage.中文;
                }
            }
        }
        catch { }
        return DisplayLanguage.English;
    }

    /// <summary>绑定一个配置项并登记双语条目。</summary>
    private ConfigEntry<T> Bind<T>(string sectEN, string sectCN, string keyEN, string keyCN, string descEN, string descCN,
                                   T defaultVal, AcceptableValueBase acceptableValues = null,
                                   string displayEN = null)
    {
        // The entry is built first so its Attrs object already exists when the ConfigDescription
        // is made. Only the English description goes into the config file.
        var i18n = NewI18N(sectEN, sectCN, keyEN, keyCN, descEN, descCN, false, displayEN);
        return Config.Bind(sectEN, keyEN, defaultVal,
            new ConfigDescription(descEN, acceptableValues, i18n.Attrs));
    }

    /// <summary>绑定只读的说明条目（如模组名称/版本），值按当前语言写入。</summary>
    private void BindReadOnly(string sectEN, string sectCN, string keyEN, string keyCN,
                              string valueEN, string valueCN, string displayEN = null)
    {
        // Empty descriptions and readOnly = true give attributes that block editing and hide the
        // default button.
        var i18n = NewI18N(sectEN, sectCN, keyEN, keyCN, "", "", true, displayEN);
        i18n.ValueEN = valueEN;
        i18n.ValueCN = valueCN;

        // Bind returns any value already in the file, which may be in the other language or from
        // before. The lines below overwrite it with the current language's value.
        i18n.ReadOnlyEntry = Config.Bind(sectEN, keyEN, UseChinese() ? valueCN : valueEN,
            new ConfigDescription("", null, i18n.Attrs));

        // 配置文件中已有的旧值改写为当前语言的值。
        string expected = UseChinese() ? valueCN : valueEN;
        if (i18n.ReadOnlyEntry.Value != expected) i18n.ReadOnlyEntry.Value = expected;
    }

    // ---------------- 双语注册 ----------------

    /// <summary>构造一份 CfgI18N 并登入 _cfgI18Ns（遍历用） + 两路键索引 dict。</summary>
    private static CfgI18N NewI18N(string sectEN, string sectCN, string keyEN, string keyCN,
                                   string descEN, string descCN, bool readOnly, string displayEN = null)
    {
        // Each entry gets its own attribute object, so later edits to one entry's display text
        // never affect another.
        var attrs = readOnly
            ? new ConfigurationManagerAttributes { ReadOnly = true, HideDefaultButton = true }
            : new ConfigurationManagerAttributes();

        var i18n = new CfgI18N
        {
            SectionEN = sectEN, SectionCN = sectCN,
            KeyEN = keyEN, KeyCN = keyCN,
            DisplayEN = displayEN,
            DescEN = descEN, DescCN = descCN,
            Attrs = attrs,
        };

        // Runs before ReadOnlyEntry is assigned, so here it only fills Category, DispName and
        // Description. BindReadOnly syncs the value itself afterwards.
        ApplyI18N(i18n);

        // Every entry stays in the list even when a dictionary slot for its key or section is
        // overwritten by a later one.
        _cfgI18Ns.Add(i18n);
        _cfgByEnSection[sectEN] = i18n;
        _cfgByEnKey[keyEN] = i18n;
        return i18n;
    }

    /// <summary>把条目的 Category / DispName / Description 写入 Attrs；只读条目同步为当前语言的值。</summary>
    private static void ApplyI18N(CfgI18N i18n)
    {
        if (i18n == null || i18n.Attrs == null) return;
        // Category, display name and description are always the English text. The language setting
        // only changes read-only values and the MenuLib widgets relabelled by this class.
        i18n.Attrs.Category = i18n.SectionEN;
        // For example, Mod Enabled has no display name and shows its key, while Carry Friend
        // Language shows Language.
        i18n.Attrs.DispName = !string.IsNullOrEmpty(i18n.DisplayEN) ? i18n.DisplayEN : i18n.KeyEN;
        i18n.Attrs.Description = i18n.DescEN;

        // 只读条目：把实际 UI 显示值同步成当前语言的固定值
        if (i18n.ReadOnlyEntry != null)
        {
            string want = UseChinese() ? i18n.ValueCN : i18n.ValueEN;
            // Compares before assigning, so a value that already matches is left untouched.
            if (i18n.ReadOnlyEntry.Value != want) i18n.ReadOnlyEntry.Value = want;
        }
    }

    /// <summary>刷新全部条目属性与已生成的 UI 文本。</summary>
    private static void RefreshAllI18N()
    {
        // Entries are refreshed first, in registration order, and then the widgets MenuLib has
        // already created.
        for (int i = 0; i < _cfgI18Ns.Count; i++)
            ApplyI18N(_cfgI18Ns[i]);
        RefreshLiveLabels();
    }

    /// <summary>配置文件的模组版本与当前版本不一致时删除配置文件并恢复默认值。</summary>
    private void ResetConfigIfVersionChanged()
    {
        try
        {
            string path = Config.ConfigFilePath;
            // No file means nothing was written before, so there is nothing to reset.
            if (!File.Exists(path)) return;

            string fileVersion = ReadConfigPluginVersion(path);
            // A file without a version line yields null, which never equals PluginVersion, so such
            // files are reset too.
            if (fileVersion == PluginVersion) return;

            // Clears the in-memory entries, deletes the file, then reloads. Any exception along
            // the way lands in the catch, and Awake carries on with binding.
            Config.Clear();
            File.Delete(path);
            Config.Reload();
            Logger.LogWarning(string.IsNullOrWhiteSpace(fileVersion)
                ? "Old config without Mod Version, reset to defaults / 旧配置无版本号，已重置。"
                : "Config version " + fileVersion + " -> " + PluginVersion + ", reset to defaults / 配置版本不一致，已重置。");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Reset config failed: " + ex.Message);
        }
    }

    /// <summary>从配置文件中读出模组版本号条目的值，找不到时返回 null。</summary>
    private static string ReadConfigPluginVersion(string configPath)
    {
        if (!File.Exists(configPath)) return null;

        string text = File.ReadAllText(configPath);
        // Multiline mode anchors at each line. This matches lines such as "Carry Friend Mod
        // Version = 1.0.4", with or without the prefix. The lazy capture plus the trailing \s*
        // leaves surrounding whitespace out of the value.
        Match match = Regex.Match(text, "(?m)^(?:Carry Friend )?Mod Version\\s*=\\s*(.+?)\\s*$");
        if (!match.Success)
            match = Regex.Match(text, "(?m)^模组版本号\\s*=\\s*(.+?)\\s*$");
        if (!match.Success) return null;

        return match.Groups[1].Value.Trim();
    }

    /// <summary>MenuLib 存在时，为其创建 UI 的方法挂上 REPOConfigCreateHook.Postfix。</summary>
    internal static void TryHookREPOConfig(Harmony harmony)
    {
        try
        {
            // MenuLib is found by name at runtime. When it is absent, no UI hook is installed and
            // config menus show only the Attrs text.
            Type menuApi = AccessTools.TypeByName("MenuLib.MenuAPI");
            if (menuApi == null)
            {
                Log.LogInfo("MenuLib 未安装，跳过 REPOConfig 双语劫持。");
                return;
            }

            var postfix = new HarmonyMethod(AccessTools.Method(typeof(REPOConfigCreateHook), "Postfix"));
            var names = new HashSet<string>(StringComparer.Ordinal)
            {
                "CreateREPOLabel", "CreateREPOToggle", "CreateREPOSlider", "CreateREPOInputField", "CreateREPOButton"
            };

            int patched = 0;
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(menuApi))
            {
                if (!names.Contains(method.Name)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                // Only overloads whose first parameter is a string are patched, because the
                // postfix treats that argument as the label text.
                if (parameters.Length == 0 || parameters[0].ParameterType != typeof(string)) continue;
                try
                {
                    // Each method is patched separately. One failure is swallowed while the others
                    // still count toward the logged total.
                    harmony.Patch(method, postfix: postfix);
                    patched++;
                }
                catch { }
            }

            if (patched > 0)
                Log.LogInfo(string.Format("REPOConfig 双语显示已挂载（{0} 个 UI 创建方法）。", patched));
            else
                Log.LogInfo("REPOConfig 没找到可劫持的 UI 方法。");
        }
        catch (Exception ex)
        {
            Log.LogInfo("REPOConfig 劫持失败：" + ex.Message);
        }
    }

    /// <summary>把驼峰式显示文本还原为带空格的英文键，用于查找条目。</summary>
    private static string FixNamingForLookup(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // For example, "ModEnabled" becomes "Mod Enabled" and "MaxCarryCount" becomes "Max Carry
        // Count".
        input = Regex.Replace(input, "([a-z])([A-Z])", "$1 $2");
        // Splits a capital run from a following capitalised word; for example, "HTTPServer"
        // becomes "HTTP Server".
        input = Regex.Replace(input, "([A-Z])([A-Z][a-z])", "$1 $2");
        input = Regex.Replace(input, "\\s+", " ");
        // Rejoins spaced initials that the earlier steps separated; for example, "A. B." becomes
        // "A.B.".
        input = Regex.Replace(input, "([A-Z]\\.)\\s([A-Z]\\.)", "$1$2");
        return input.Trim();
    }

    /// <summary>刷新已生成的 REPOConfig 标签与只读值文本到当前语言；失效的控件移除。</summary>
    internal static void RefreshLiveLabels()
    {
        bool cn = UseChinese();

        // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
        for (int n = _liveLabels.Count - 1; n >= 0; n--)
        {
            var label = _liveLabels[n];
            TextMeshProUGUI tmp;
            // Unity's overloaded == null also catches components that are destroyed but still
            // referenced, so dead widgets are dropped before their text is touched.
            if (!label.Tmp.TryGetTarget(out tmp) || tmp == null || tmp.gameObject == null)
            {
                _liveLabels.RemoveAt(n); continue; // 控件已销毁,移除
            }

            // Section labels get the section text. Key labels get KeyCN in Chinese, otherwise
            // DisplayEN or KeyEN. This is the same choice RegisterLiveLabelIfMatched makes.
            string want = label.IsSection
                ? (cn ? label.I18N.SectionCN : label.I18N.SectionEN)
                : (cn ? label.I18N.KeyCN : (!string.IsNullOrEmpty(label.I18N.DisplayEN) ? label.I18N.DisplayEN : label.I18N.KeyEN));
            try { tmp.text = want; }
            catch { _liveLabels.RemoveAt(n); }
        }

        // 刷新已登记的只读条目值输入框文本
        for (int n = _liveValues.Count - 1; n >= 0; n--)
        {
            var item = _liveValues[n];
            UnityEngine.Object ifObj;
            if (!item.InputField.TryGetTarget(out ifObj) || ifObj == null)
            {
                _liveValues.RemoveAt(n); continue;
            }
            string want = cn ? item.I18N.ValueCN : item.I18N.ValueEN;
            // A value box whose text can no longer be set is removed from the registry.
            if (!TrySetInputFieldValue(ifObj, want)) _liveValues.RemoveAt(n);
        }
    }

    // 只读条目值刷新用的反射缓存。
    private static FieldInfo _inputStringSystemField;
    /// <summary>
    /// Single-slot caches. Each is replaced whenever the widget or value-holder type differs from
    /// the cached one, so alternating types trigger a fresh lookup each time.
    /// </summary>
    private static MethodInfo _inputStringSystemSetValue;

    /// <summary>通过输入框的 inputStringSystem.SetValue 改写显示值；失败返回 false。</summary>
    private static bool TrySetInputFieldValue(UnityEngine.Object ifObj, string newVal)
    {
        try
        {
            Type ifType = ifObj.GetType();
            if (_inputStringSystemField == null || _inputStringSystemField.DeclaringType != ifType)
                _inputStringSystemField = AccessTools.Field(ifType, "inputStringSystem");
            if (_inputStringSystemField == null) return false;

            object iss = _inputStringSystemField.GetValue(ifObj);
            if (iss == null) return false;

            if (_inputStringSystemSetValue == null || _inputStringSystemSetValue.DeclaringType != iss.GetType())
                _inputStringSystemSetValue = AccessTools.Method(iss.GetType(), "SetValue",
                    new[] { typeof(string), typeof(bool) });
            if (_inputStringSystemSetValue == null) return false;

            // A null value is written as an empty string, and the second SetValue argument is
            // passed as false.
            _inputStringSystemSetValue.Invoke(iss, new object[] { newVal ?? string.Empty, false });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// 已生成的 REPOConfig 标签控件与其双语条目；弱引用，控件销毁后自动清理。
    /// </summary>
    internal sealed class LiveLabel
    {
        /// <summary>
        /// A weak reference, so this registry does not keep a widget reachable after its menu is
        /// discarded.
        /// </summary>
        public WeakReference<TextMeshProUGUI> Tmp;
        public CfgI18N I18N;
        public bool IsSection; // false=keyLabel,true=sectionLabel
    }
    private static readonly List<LiveLabel> _liveLabels = new List<LiveLabel>(64);

    /// <summary>已生成的只读条目值输入框与其双语条目。</summary>
    internal sealed class LiveValue
    {
        public WeakReference<UnityEngine.Object> InputField;
        public CfgI18N I18N;
    }
    private static readonly List<LiveValue> _liveValues = new List<LiveValue>(8);

    /// <summary>MenuLib 创建 UI 方法的 Postfix：首参数为文本时登记对应控件。</summary>
    internal static class REPOConfigCreateHook
    {
        /// <summary>
        /// Harmony supplies all original arguments in __args and the created element in __result.
        /// Every exception is swallowed, so labelling can never break menu creation.
        /// </summary>
        public static void Postfix(object[] __args, object __result)
        {
            try
            {
                if (__args == null || __args.Length == 0 || __result == null) return;
                string textArg = __args[0] as string;
                if (textArg == null) return;
                RegisterLiveLabelIfMatched(textArg, __result);
            }
            catch { }
        }
    }

    /// <summary>
    /// 按文本匹配分类标题或条目键，命中后改写控件文本为当前语言并登记以便切换语言时刷新。
    /// </summary>
    internal static void RegisterLiveLabelIfMatched(string label, object uiElement)
    {
        if (string.IsNullOrEmpty(label) || uiElement == null) return;

        // 去掉 "▼"/"▶" 前缀与空格后比对
        string lab = label.Trim().Replace("▼", "").Replace("▶", "").Replace(" ", "");
        // 判是否 section label
        CfgI18N hit = null;
        // The first registered entry whose section text appears anywhere in the label marks it as
        // a section title. Any entry of that section works, since only its section strings are
        // read.
        foreach (var c in _cfgI18Ns)
        {
            string secCN = c.SectionCN?.Replace(" ", "");
            string secEN = c.SectionEN?.Replace(" ", "");
            if ((!string.IsNullOrEmpty(secEN) && lab.IndexOf(secEN, StringComparison.OrdinalIgnoreCase) >= 0)
                || (!string.IsNullOrEmpty(secCN) && lab.IndexOf(secCN, StringComparison.OrdinalIgnoreCase) >= 0))
            { hit = c; break; }
        }
        bool isSection = (hit != null);

        // 按 key 原文 / FixNamingForLookup 后的文本查条目
        CfgI18N keyHit = null;
        if (isSection)
        {
            keyHit = hit;
        }
        else if (!_cfgByEnKey.TryGetValue(label, out keyHit))
        {
            // Key lookup uses the raw label, not the stripped one. It tries the exact key first,
            // then the re-spaced form, then a case-insensitive scan against both.
            string english = FixNamingForLookup(label);
            if (!_cfgByEnKey.TryGetValue(english, out keyHit))
            {
                foreach (var kv in _cfgByEnKey)
                {
                    if (string.Equals(kv.Key, label, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(kv.Key, english, StringComparison.OrdinalIgnoreCase))
                    {
                        keyHit = kv.Value;
                        break;
                    }
                }
            }
        }
        // A label matching no registered setting keeps the text MenuLib gave it and is not
        // tracked.
        if (keyHit == null) return;

        // 取控件上的 labelTMP 文本组件
        TextMeshProUGUI tmp = GetLabelTmp(uiElement);
        if (tmp == null) return;

        bool cn = UseChinese();
        string want = isSection ? (cn ? keyHit.SectionCN : keyHit.SectionEN)
                                : (cn ? keyHit.KeyCN : (!string.IsNullOrEmpty(keyHit.DisplayEN) ? keyHit.DisplayEN : keyHit.KeyEN));
        // An empty translation leaves MenuLib's text in place, yet the widget is still registered
        // below for later refreshes.
        if (!string.IsNullOrEmpty(want))
        {
            try { tmp.text = want; } catch { }
        }

        // 登记 LiveLabel，切换语言时由 RefreshLiveLabels 刷新。
        _liveLabels.Add(new LiveLabel { Tmp = new WeakReference<TextMeshProUGUI>(tmp), I18N = keyHit, IsSection = isSection });

        // 只读条目额外登记值输入框，切换语言时刷新其文本。
        if (!isSection && keyHit.ReadOnlyEntry != null)
        {
            var ifObj = uiElement as UnityEngine.Object;
            // Only elements with an inputStringSystem field are tracked as value boxes, which is
            // what TrySetInputFieldValue needs. The value is set immediately so it matches the
            // current language.
            if (ifObj != null && AccessTools.Field(uiElement.GetType(), "inputStringSystem") != null)
            {
                _liveValues.Add(new LiveValue { InputField = new WeakReference<UnityEngine.Object>(ifObj), I18N = keyHit });
                TrySetInputFieldValue(ifObj, cn ? keyHit.ValueCN : keyHit.ValueEN);
            }
        }
    }

    // 按控件类型缓存 labelTMP 字段。
    private static readonly Dictionary<Type, FieldInfo> _labelTmpFieldCache = new Dictionary<Type, FieldInfo>(8);

    private static TextMeshProUGUI GetLabelTmp(object uiElement)
    {
        try
        {
            Type t = uiElement.GetType();
            FieldInfo fi;
            // A missing field is cached as null too, so element types without labelTMP are not
            // reflected on again.
            if (!_labelTmpFieldCache.TryGetValue(t, out fi))
            {
                fi = AccessTools.Field(t, "labelTMP");
                _labelTmpFieldCache[t] = fi;
            }
            return fi == null ? null : fi.GetValue(uiElement) as TextMeshProUGUI;
        }
        catch { return null; } // 反射失败时跳过
    }

    /// <summary>本地玩家生成时创建或重置运行时行为组件；其他玩家生成时清理其背负状态。</summary>
    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    public static class PlayerAvatarStartPatch
    {
        public static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                if (__instance == null || __instance.photonView == null) return;

                int viewId = __instance.photonView.ViewID;
                // A PhotonView ID of 0 or below is unassigned, so no carry state can be keyed to
                // it.
                if (viewId <= 0) return;

                if (__instance.photonView.IsMine)
                {
                    // The runtime object is found by name. The first local spawn creates it and
                    // adds CarryFriendBehaviour. A later local spawn that still finds it calls
                    // LocalPlayerRespawnReset instead of adding another behaviour.
                    GameObject runtime = GameObject.Find("LordaBex_Runtime");
                    if (runtime == null)
                    {
                        runtime = new GameObject("LordaBex_Runtime");
                        runtime.AddComponent<CarryFriendBehaviour>();
                        Log.LogInfo("Successfully created CarryFriendBehaviour on local player avatar start.");
                    }
                    else
                    {
                        CarryFriendBehaviour behaviour = runtime.GetComponent<CarryFriendBehaviour>();
                        if (behaviour != null)
                            behaviour.LocalPlayerRespawnReset();
                    }
                }
                else if (CarryFriendBehaviour.Instance != null)
                {
                    // When a remote avatar starts, any carry state already held under its view ID
                    // is cleared.
                    CarryFriendBehaviour.Instance.ClearPlayerCarryState(viewId);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error in PlayerAvatar.Start Postfix: " + ex.Message);
            }
        }
    }

    /// <summary>玩家销毁时清理其背负状态。</summary>
    [HarmonyPatch(typeof(PlayerAvatar), "OnDestroy")]
    public static class PlayerAvatarOnDestroyPatch
    {
        public static void Postfix(PlayerAvatar __instance)
        {
            if (__instance == null || __instance.photonView == null) return;
            try
            {
                // Does nothing when the behaviour has not been created yet. Any exception while
                // clearing is swallowed so destruction continues.
                if (CarryFriendBehaviour.Instance != null)
                    CarryFriendBehaviour.Instance.ClearPlayerCarryState(__instance.photonView.ViewID);
            }
            catch { }
        }
    }

    /// <summary>死亡头部销毁时清理其背负状态。</summary>
    [HarmonyPatch(typeof(PlayerDeathHead), "OnDestroy")]
    public static class PlayerDeathHeadOnDestroyPatch
    {
        public static void Postfix(PlayerDeathHead __instance)
        {
            if (__instance == null) return;
            try
            {
                // The head's own PhotonView ID is cleared here, separately from the avatar cleanup
                // in PlayerAvatarOnDestroyPatch.
                PhotonView view = __instance.GetComponent<PhotonView>();
                if (view != null && CarryFriendBehaviour.Instance != null)
                    CarryFriendBehaviour.Instance.ClearPlayerCarryState(view.ViewID);
            }
            catch { }
        }
    }
}
