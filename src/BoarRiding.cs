/*
 * Adds boar commands, boar riding with and without a saddle, per-level speed and saddle fitting,
 * and a boar level shown on hover, as an addition to Valheim built on BepInEx and Harmony. A
 * radial config builds a command wheel whose elements call back into the plugin. Harmony patches
 * hook the game's radial, AI, localization, scene, object database, item save, Tameable and
 * hover-name code. Tameable's Awake prefix points each boar at its saddle and the saddle item, and
 * its postfix attaches the progression component. BoarWaitState holds per-boar flags that the AI
 * postfix reads on every tick. BoarStarSpeed works out saddle and seat targets in FixedUpdate and
 * applies them in LateUpdate, after animation has posed the boar.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace BoarRiding
{
    /// <summary>
    /// Radial config for the boar command wheel: it builds eight elements (seven commands plus one
    /// empty placeholder), caches one icon per command, and remembers the command elements it
    /// created so they can later be removed from another element list.
    /// </summary>
    internal sealed class BoarCommandRadialConfig : ScriptableObject, IRadialConfig
    {
        /// <summary>
        /// Falls back to a fixed English title while Localization.instance is null.
        /// </summary>
        public string LocalizedName => Localization.instance != null ? Localization.instance.Localize("$boarriding_command_wheel") : "Boar Commands";
        /// <summary>
        /// The wheel's own icon is the Follow icon, taken from the same cache as the elements.
        /// </summary>
        public Sprite Sprite => GetIcon(BoarCommand.Follow);

        /// <summary>
        /// Clears RadialBase's private m_selected through reflection so that no element from the
        /// previous config stays selected, then sets controls, confirm and close before building
        /// the elements.
        /// </summary>
        public void InitRadialConfig(RadialBase radial)
        {
            AccessTools.Field(typeof(RadialBase), "m_selected").SetValue(radial, null);
            RadialConfigHelper.SetXYControls(radial);
            // Direction from the info panel centre to the mouse, normalized; for example, mouse at
            // (110, 100) with InfoPosition at (100, 100) gives (1, 0).
            radial.GetMouseDirection = () => ((Vector2)Input.mousePosition - radial.InfoPosition).normalized;
            // Confirms on a short joystick tap (released less than 0.33 s after the last press, so
            // a held button does not count) or on release of the left mouse button.
            radial.GetConfirm = () => (ZInput.GetButtonLastPressedTimer("JoyRadialInteract") < 0.33f && ZInput.GetButtonUp("JoyRadialInteract")) || Input.GetMouseButtonUp(0);
            // Order here is the order passed to ConstructRadial; the placeholder brings the count
            // to eight and does nothing when chosen.
            List<RadialMenuElement> elements = new List<RadialMenuElement>
            {
                CreateElement(BoarCommand.Follow, "$boarriding_follow"),
                CreateElement(BoarCommand.Wait, "$boarriding_wait"),
                CreateElement(BoarCommand.Recall, "$boarriding_recall"),
                CreateElement(BoarCommand.Roam, "$boarriding_roam"),
                CreateElement(BoarCommand.EjectRider, "$boarriding_eject_rider"),
                CreateElement(BoarCommand.TargetFavourite, "$boarriding_target_favourite"),
                CreateElement(BoarCommand.TargetAll, "$boarriding_target_all"),
                CreatePlaceholder()
            };
            // Only Escape closes this wheel.
            radial.GetClose = () => Input.GetKeyDown(KeyCode.Escape);
            radial.ConstructRadial(elements);
        }

        /// <summary>
        /// Clones the shared empty-element template and sets its Name and Description, both to the
        /// same localized text, through reflection. The icon image is hidden when no sprite was
        /// loaded for the command.
        /// </summary>
        private RadialMenuElement CreateElement(BoarCommand command, string name)
        {
            EmptyElement element = Instantiate(RadialData.SO.EmptyElement);
            element.Init();
            // Registered so that RemoveCommandElements can later find exactly these instances in
            // any list.
            _commandElements.Add(element);
            string text = Localization.instance != null ? Localization.instance.Localize(name) : name;
            AccessTools.Property(typeof(RadialMenuElement), "Name").SetValue(element, text, null);
            AccessTools.Property(typeof(RadialMenuElement), "Description").SetValue(element, text, null);
            Sprite icon = GetIcon(command);
            if (element.Icon)
            {
                element.Icon.sprite = icon;
                element.Icon.gameObject.SetActive(icon != null);
                element.Icon.preserveAspect = true;
            }
            // The lambda captures this element's command; Interact reports false once the plugin
            // instance is gone or destroyed.
            element.Interact = () => BoarRidingPlugin.Instance && BoarRidingPlugin.Instance.CommandLastBoar(command);
            element.CloseOnInteract = () => true;
            return element;
        }

        /// <summary>
        /// Filler element. It is not added to _commandElements, so RemoveCommandElements leaves it
        /// in place; its Interact returns false and it keeps the wheel open.
        /// </summary>
        private static RadialMenuElement CreatePlaceholder()
        {
            EmptyElement element = Instantiate(RadialData.SO.EmptyElement);
            element.Init();
            AccessTools.Property(typeof(RadialMenuElement), "Name").SetValue(element, string.Empty, null);
            AccessTools.Property(typeof(RadialMenuElement), "Description").SetValue(element, string.Empty, null);
            if (element.Icon)
            {
                element.Icon.gameObject.SetActive(false);
            }

            element.Interact = () => false;
            element.CloseOnInteract = () => false;
            return element;
        }

        /// <summary>
        /// Removes from the given list every non-null element this config created; all other
        /// elements and nulls stay.
        /// </summary>
        internal void RemoveCommandElements(List<RadialMenuElement> elements)
        {
            elements.RemoveAll(element => element != null && _commandElements.Contains(element));
        }
        /// <summary>
        /// Returns the cached sprite for a command, loading it once on a miss. A null result is
        /// cached too, because TryGetValue succeeds on a stored null, so a missing file is not
        /// looked up again.
        /// </summary>
        private Sprite GetIcon(BoarCommand command)
        {
            if (_icons.TryGetValue(command, out Sprite sprite))
            {
                return sprite;
            }

            // Any command not matched above, which here means only TargetAll, falls through to
            // boar_all.png.
            string file = command == BoarCommand.Follow ? "boar_follow.png" : command == BoarCommand.Wait ? "boar_wait.png" : command == BoarCommand.Recall ? "boar_recall.png" : command == BoarCommand.Roam ? "boar_roam.png" : command == BoarCommand.EjectRider ? "boar_eject.png" : command == BoarCommand.TargetFavourite ? "boar_favourite.png" : "boar_all.png";
            sprite = BoarRidingPlugin.LoadModSprite(file);
            _icons[command] = sprite;
            return sprite;
        }
        /// <summary>
        /// Fills the icon cache for all seven commands ahead of first display.
        /// </summary>
        internal void PreloadIcons()
        {
            GetIcon(BoarCommand.Follow);
            GetIcon(BoarCommand.Wait);
            GetIcon(BoarCommand.Recall);
            GetIcon(BoarCommand.Roam);
            GetIcon(BoarCommand.EjectRider);
            GetIcon(BoarCommand.TargetFavourite);
            GetIcon(BoarCommand.TargetAll);
        }
        /// <summary>
        /// Re-shows the wheel's centre panel. Private fields of RadialBase are read through
        /// reflection and an ElementInfo.Set overload is picked by parameter types. It returns
        /// silently if the radial is destroyed or either field is missing.
        /// </summary>
        internal void RefreshCenterText(RadialBase radial)
        {
            if (!radial)
            {
                return;
            }
            if (!(AccessTools.Field(typeof(RadialBase), "m_elementInfo").GetValue(radial) is ElementInfo info))
            {
                return;
            }
            object animation = AccessTools.Field(typeof(RadialBase), "m_animationManager").GetValue(radial);
            if (info == null || animation == null)
            {
                return;
            }
            // With a selection, the panel shows that element through Set(RadialMenuElement,
            // animation manager). Without one, Set(IRadialConfig, bool) shows this config's own
            // name and icon.
            if (radial.Selected)
            {
                // The second parameter type is taken from the animation manager's runtime type; if
                // no overload matches, the call is skipped but the panel is still forced visible
                // below.
                MethodInfo set = AccessTools.Method(info.GetType(), "Set", new Type[] { typeof(RadialMenuElement), animation.GetType() });
                if (set != null)
                {
                    set.Invoke(info, new object[] { radial.Selected, animation });
                }
            }
            else
            {
                MethodInfo set = AccessTools.Method(info.GetType(), "Set", new Type[] { typeof(IRadialConfig), typeof(bool) });
                if (set != null)
                {
                    set.Invoke(info, new object[] { this, true });
                }
            }
            // Forces the panel and its background on with full alpha and a 0.8 background alpha,
            // whatever state the radial left them in.
            info.gameObject.SetActive(true);
            info.Radius = RadialData.SO.ElementInfoRadius;
            info.Alpha = 1f;
            info.BGAlpha = 0.8f;
            Image background = info.BackgroundImage;
            if (background)
            {
                background.gameObject.SetActive(true);
                background.enabled = true;
            }
        }

        /// <summary>
        /// Per-command sprite cache, filled by GetIcon; it may hold null for a sprite that failed
        /// to load.
        /// </summary>
        private readonly Dictionary<BoarCommand, Sprite> _icons = new Dictionary<BoarCommand, Sprite>();
        /// <summary>
        /// Elements built by CreateElement; the placeholder is never added.
        /// </summary>
        private readonly HashSet<RadialMenuElement> _commandElements = new HashSet<RadialMenuElement>();
    }
    /// <summary>
    /// Runs after every RadialBase.Update and lets the plugin restore the command wheel's centre;
    /// it is skipped while the plugin instance is absent or destroyed.
    /// </summary>
    [HarmonyPatch(typeof(RadialBase), "Update")]
    internal static class BoarCommandRadialCenterPatch
    {
        private static void Postfix(RadialBase __instance)
        {
            BoarRidingPlugin plugin = BoarRidingPlugin.Instance;
            if (plugin)
            {
                plugin.RestoreCommandWheelCenter(__instance);
            }
        }
    }
    /// <summary>
    /// Per-boar command flags read by BoarWaitMovementPatch: Waiting halts movement on every AI
    /// tick, and FreeRoam resets the patrol point while there is no follow target.
    /// </summary>
    public sealed class BoarWaitState : MonoBehaviour
    {
        internal bool Waiting; internal bool FreeRoam;
    }
    /// <summary>
    /// Runs after each MonsterAI.UpdateAI. Alerted boars, non-boars and boars without a
    /// BoarWaitState are left untouched, so these flags never override combat behaviour.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class BoarWaitMovementPatch
    {
        private static void Postfix(MonsterAI __instance)
        {
            if (__instance == null || __instance.IsAlerted() || !BoarRidingPlugin.IsBoar(__instance.GetComponent<Character>()))
            {
                return;
            }
            BoarWaitState state = __instance.GetComponent<BoarWaitState>();
            if (state == null)
            {
                return;
            }
            // Both flags can apply on the same tick; the patrol reset happens first, then
            // StopMoving cancels any movement.
            if (state.FreeRoam && __instance.GetFollowTarget() == null)
            {
                __instance.ResetPatrolPoint();
            }
            if (state.Waiting)
            {
                __instance.StopMoving();
            }
        }
    }
    /// <summary>
    /// Before the game's main radial (ValheimRadialConfig) builds its elements, the plugin may add
    /// the boar command wheel to the element list (__0). Other configs, including the boar wheel
    /// itself, are not affected.
    /// </summary>
    [HarmonyPatch(typeof(RadialBase), "ConstructRadial")]
    internal static class BoarMainRadialPatch
    {
        private static void Prefix(RadialBase __instance, List<RadialMenuElement> __0)
        {
            if (BoarRidingPlugin.Instance != null && __instance != null && __instance.CurrentConfig is ValheimRadialConfig)
            {
                BoarRidingPlugin.Instance.AddCommandWheelToMainRadial(__instance, __0);
            }
        }
    }
    /// <summary>
    /// Scales a boar's movement speeds by its star level and fits the saddle mount and rider seat.
    /// Base speeds are cached once and every tick multiplies from them, so multipliers never
    /// compound. FixedUpdate computes target local poses and LateUpdate applies them, following an
    /// animated back bone once one has been picked.
    /// </summary>
    public sealed class BoarStarSpeed : MonoBehaviour
    {
        private Character _character;
        /// <summary>
        /// -1 matches no level index, so the first UpdateCustomSaddleVisual call always sets the
        /// visuals.
        /// </summary>
        private int _activeVisualIndex = -1;
        private float _walk, _speed, _run, _swim;
        private Transform _saddleMount, _seat;
        private Vector3 _mountBasePosition, _mountBaseScale, _seatBasePosition;
        private Quaternion _mountBaseRotation, _seatBaseRotation;
        private Quaternion _targetMountLocalRotation, _targetSeatLocalRotation;
        private Vector3 _targetMountLocalPosition, _targetSeatLocalPosition;
        private bool _mountCached;
        private Transform _animationBone;
        private Vector3 _animationRestBoneLocalPosition;
        private Quaternion _animationRestBoneLocalRotation;
        private bool _animationAnchorReady;
        private int _animationAnchorFrames;

        /// <summary>
        /// Caches the unscaled speeds once; without a Character these stay zero and FixedUpdate
        /// returns early.
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            if (!_character)
            {
                return;
            }

            _walk = _character.m_walkSpeed;
            _speed = _character.m_speed;
            _run = _character.m_runSpeed;
            _swim = _character.m_swimSpeed;
        }
        private void FixedUpdate()
        {
            if (!_character || BoarRidingPlugin.Instance == null)
            {
                return;
            }

            int level = _character.GetLevel();
            // Levels 1 and below use 1, level 2 uses OneStarSpeed and level 3 or more uses
            // TwoStarSpeed. Example: base run 7 at level 2 with OneStarSpeed 1.2 gives 8.4 on
            // every tick, never 8.4 × 1.2.
            float multiplier = level >= 3
                ? BoarRidingPlugin.Instance.TwoStarSpeed.Value
                : level == 2 ? BoarRidingPlugin.Instance.OneStarSpeed.Value : 1f;

            _character.m_walkSpeed = _walk * multiplier;
            _character.m_speed = _speed * multiplier;
            _character.m_runSpeed = _run * multiplier;
            _character.m_swimSpeed = _swim * multiplier;
            // Saddle fit runs first because it finds and caches _saddleMount, which the visual
            // update needs.
            UpdateSaddleFit(level);
            UpdateCustomSaddleVisual(level);
        }
        /// <summary>
        /// Applies the targets after animation. Until an anchor bone exists, either during the
        /// first 30 calls or after a search that found nothing, the static targets are written
        /// directly.
        /// </summary>
        private void LateUpdate()
        {
            if (!_mountCached || !_saddleMount || !_seat)
            {
                return;
            }

            TryInitializeAnimationAnchor();
            if (!_animationAnchorReady || !_animationBone)
            {
                _saddleMount.localPosition = _targetMountLocalPosition;
                _saddleMount.localRotation = _targetMountLocalRotation;
                _seat.localPosition = _targetSeatLocalPosition;
                _seat.localRotation = _targetSeatLocalRotation;
                return;
            }

            // The bone's current position in boar space is combined with its rotation relative to
            // the recorded reference, and the target's offset from the reference bone position is
            // rotated by that delta. Example: with the bone still at its reference pose, the delta
            // is identity and animatedBack equals the reference position, so the result is exactly
            // the target.
            Vector3 animatedBack = transform.InverseTransformPoint(_animationBone.position);
            Quaternion animationDelta = Quaternion.Inverse(transform.rotation) * _animationBone.rotation * Quaternion.Inverse(_animationRestBoneLocalRotation);
            _saddleMount.localPosition = animatedBack + animationDelta * (_targetMountLocalPosition - _animationRestBoneLocalPosition);
            _saddleMount.localRotation = animationDelta * _targetMountLocalRotation;
            _seat.localPosition = animatedBack + animationDelta * (_targetSeatLocalPosition - _animationRestBoneLocalPosition);
            _seat.localRotation = animationDelta * _targetSeatLocalRotation;
        }

        /// <summary>
        /// Picks the back bone once, on the 30th call, since the counter only advances while the
        /// anchor is not ready. Each candidate scores its boar-space distance to the mount target
        /// plus a name penalty. Example: a spine bone 0.3 away scores 0.3 and loses to a back bone
        /// 0.15 away, which scores 0.25.
        /// </summary>
        private void TryInitializeAnimationAnchor()
        {
            if (_animationAnchorReady || ++_animationAnchorFrames < 30)
            {
                return;
            }

            Transform bestBone = null;
            float bestScore = float.MaxValue;
            foreach (SkinnedMeshRenderer skinnedMesh in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Meshes under the saddle mount are skipped so that the saddle's own bones cannot
                // be chosen.
                if (!skinnedMesh || (_saddleMount && skinnedMesh.transform.IsChildOf(_saddleMount)))
                {
                    continue;
                }

                foreach (Transform bone in skinnedMesh.bones)
                {
                    if (!bone)
                    {
                        continue;
                    }

                    string name = bone.name.ToLowerInvariant();
                    float categoryScore;
                    // The first matching keyword decides the penalty, so a name containing both
                    // spine and hip counts as spine.
                    if (name.Contains("spine"))
                    {
                        categoryScore = 0.0f;
                    }
                    else if (name.Contains("back"))
                    {
                        categoryScore = 0.10f;
                    }
                    else if (name.Contains("chest"))
                    {
                        categoryScore = 0.20f;
                    }
                    else if (name.Contains("body"))
                    {
                        categoryScore = 0.35f;
                    }
                    else if (name.Contains("hip"))
                    {
                        categoryScore = 0.50f;
                    }
                    else
                    {
                        continue;
                    }

                    float distance = Vector3.Distance(transform.InverseTransformPoint(bone.position), _targetMountLocalPosition);
                    float score = distance + categoryScore;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestBone = bone;
                    }
                }
            }

            // Marks the anchor ready even when nothing matched, so the search is not repeated;
            // LateUpdate then keeps using static targets.
            if (!bestBone)
            {
                BoarRidingPlugin.LogError("No animated back bone was found; saddle will follow the boar root.");
                _animationAnchorReady = true;
                return;
            }

            // The reference pose is the bone's pose in the frame it is picked, in whatever
            // animation state it is in at that moment.
            _animationBone = bestBone;
            _animationRestBoneLocalPosition = transform.InverseTransformPoint(bestBone.position);
            _animationRestBoneLocalRotation = Quaternion.Inverse(transform.rotation) * bestBone.rotation;
            _animationAnchorReady = true;
        }

        /// <summary>
        /// On first success it finds the mount and seat children by name and caches their base
        /// local transforms; until both exist it returns and retries on the next tick. Targets are
        /// always derived from these bases, so repeated calls do not drift.
        /// </summary>
        private void UpdateSaddleFit(int level)
        {
            if (!_mountCached)
            {
                _saddleMount = transform.Find("BoarSaddleMount");
                _seat = transform.Find("BoarRiderAttachPoint");
                if (!_saddleMount || !_seat)
                {
                    return;
                }

                _mountBasePosition = _saddleMount.localPosition;
                _mountBaseScale = _saddleMount.localScale;
                _seatBasePosition = _seat.localPosition;
                _mountBaseRotation = _saddleMount.localRotation;
                _seatBaseRotation = _seat.localRotation;
                _targetMountLocalPosition = _mountBasePosition;
                _targetSeatLocalPosition = _seatBasePosition;
                _targetMountLocalRotation = _mountBaseRotation;
                _targetSeatLocalRotation = _seatBaseRotation;
                _mountCached = true;
            }

            bool noStars = level <= 1;
            // Only boars of level 1 or below get NormalBoarSaddleScale; starred boars keep the
            // base scale.
            float fitScale = noStars ? BoarRidingPlugin.Instance.NormalBoarSaddleScale.Value : 1f;

            // The configured custom fit applies on a headless server or when all three custom
            // saddle visuals are present.
            bool fitSet = BoarRidingPlugin.HeadlessServer
                || (BoarRidingPlugin.CustomSaddleVisuals[0]
                    && BoarRidingPlugin.CustomSaddleVisuals[1]
                    && BoarRidingPlugin.CustomSaddleVisuals[2]);
            if (fitSet)
            {
                // Y is set per level. Z is shared by levels below 3, and level 3 and above use
                // their own Z; x keeps the base value.
                float saddleY = level >= 3 ? BoarRidingPlugin.Instance.CustomSaddleYTwoStars.Value
                    : level == 2 ? BoarRidingPlugin.Instance.CustomSaddleYOneStar.Value
                    : BoarRidingPlugin.Instance.CustomSaddleYNoStars.Value;
                float saddleZ = level >= 3
                    ? BoarRidingPlugin.Instance.CustomSaddleZTwoStars.Value
                    : BoarRidingPlugin.Instance.CustomSaddleZ.Value;
                Vector3 mountPosition = new Vector3(_mountBasePosition.x, saddleY, saddleZ);
                // The seat moves by the same offset as the mount so the rider stays on the saddle.
                // Example: mount base (0, 1, 0.2) moved to (0, 1.1, 0.3) gives offset (0, 0.1,
                // 0.1), so seat base (0, 1.2, 0) becomes (0, 1.3, 0.1) plus the forward
                // corrections.
                Vector3 offset = mountPosition - _mountBasePosition;
                _targetMountLocalPosition = mountPosition;
                // Only level 2 is pitched; the same pitch is applied to the seat.
                float bodyPitch = level == 2 ? BoarRidingPlugin.Instance.CustomSaddlePitchOneStar.Value : 0f;
                _targetMountLocalRotation = _mountBaseRotation * Quaternion.Euler(bodyPitch, 0f, 0f);
                // Scale is set here directly, not in LateUpdate, and the colliders are compensated
                // right after.
                _saddleMount.localScale = _mountBaseScale * fitScale;
                UpdateInteractionColliderScale(fitScale);
                _targetSeatLocalPosition = _seatBasePosition + offset
                    + Vector3.forward * (BoarRidingPlugin.Instance.RiderForwardCorrection.Value + BoarRidingPlugin.Instance.RiderExtraForwardOffset.Value);
                _targetSeatLocalRotation = _seatBaseRotation * Quaternion.Euler(bodyPitch, 0f, 0f);
            }
            else
            {
                // Fallback fit: boars of level 1 or below are only raised by
                // NormalBoarSaddleYOffset, while the rider gets only the extra forward offset, not
                // the forward correction.
                float yOffset = noStars ? BoarRidingPlugin.Instance.NormalBoarSaddleYOffset.Value : 0f;
                _targetMountLocalPosition = _mountBasePosition + Vector3.up * yOffset;
                _targetMountLocalRotation = _mountBaseRotation;
                _saddleMount.localScale = _mountBaseScale * fitScale;
                UpdateInteractionColliderScale(fitScale);
                _targetSeatLocalPosition = _seatBasePosition + Vector3.up * yOffset + (Vector3.forward * BoarRidingPlugin.Instance.RiderExtraForwardOffset.Value);
                _targetSeatLocalRotation = _seatBaseRotation;
            }
        }

        /// <summary>
        /// The colliders sit on or under the scaled mount, so their local sizes are divided by the
        /// fit scale to keep world sizes fixed. Example: fit 0.8 gives a factor of 1.25, so a local
        /// width of 2.9375 stays 2.35 in the world. The 0.001 floor keeps a zero scale from
        /// dividing by zero.
        /// </summary>
        private void UpdateInteractionColliderScale(float mountFitScale)
        {
            float compensatedScale = 1f / Mathf.Max(0.001f, mountFitScale);
            BoxCollider saddleCollider = _saddleMount.GetComponent<BoxCollider>();
            if (saddleCollider)
            {
                saddleCollider.center = new Vector3(0.0f, 0.78f, 0.02f) * compensatedScale;
                saddleCollider.size = new Vector3(2.35f, 0.78f, 1.52f) * compensatedScale;
            }

            Transform barebackChild = _saddleMount.Find("BoarBarebackInteraction");
            BoxCollider barebackCollider = barebackChild ? barebackChild.GetComponent<BoxCollider>() : null;
            if (barebackCollider)
            {
                barebackCollider.center = new Vector3(0.0f, 0.56f, 0.04f) * compensatedScale;
                barebackCollider.size = new Vector3(2.8f, 1.16f, 1.52f) * compensatedScale;
            }
        }

        /// <summary>
        /// Shows only the custom saddle visual for the current level band (index 0, 1 or 2) and
        /// hides the others. It acts only when the band changes; missing children are skipped, and
        /// nothing happens on a headless server or before the mount is found.
        /// </summary>
        private void UpdateCustomSaddleVisual(int level)
        {
            if (BoarRidingPlugin.HeadlessServer)
            {
                return;
            }
            if (!_saddleMount)
            {
                return;
            }

            int visualIndex = level >= 3 ? 2 : level == 2 ? 1 : 0;
            if (_activeVisualIndex == visualIndex)
            {
                return;
            }

            for (int i = 0; i < BoarRidingPlugin.CustomSaddleVisuals.Length; i++)
            {
                Transform visual = _saddleMount.Find("BoarSaddleVisual_Custom_" + i);
                if (visual)
                {
                    visual.gameObject.SetActive(i == visualIndex);
                }
            }

            _activeVisualIndex = visualIndex;
        }
    }
    /// <summary>
    /// Child interaction target for riding a boar without a saddle. It shows a prompt and starts
    /// the ride only while the parent Tameable has no saddle on.
    /// </summary>
    public sealed class BoarBarebackInteraction : MonoBehaviour, Hoverable, Interactable
    {
        private Tameable _tameable;
        private Collider _collider;
        /// <summary>
        /// HaveSaddle is called through reflection; the lookup is done once for the type.
        /// </summary>
        private static readonly MethodInfo HaveSaddleMethod = AccessTools.Method(typeof(Tameable), "HaveSaddle");
        private void Awake()
        {
            _tameable = GetComponentInParent<Tameable>();
            _collider = GetComponent<Collider>();
        }
        private void LateUpdate()
        {
            // A child collider must be disabled, not only hidden by the prompt check below.
            if (_collider)
            {
                // Enabled only while a Tameable exists and no saddle is on.
                _collider.enabled = _tameable && !HasSaddle();
            }
        }

        /// <summary>
        /// True only when the tameable, its saddle component and HaveSaddle all agree; the cast
        /// expects HaveSaddle to return bool.
        /// </summary>
        private bool HasSaddle() => _tameable && _tameable.m_saddle && (bool)HaveSaddleMethod.Invoke(_tameable, null);
        public string GetHoverName() => _tameable ? _tameable.GetHoverName() : "Wildschwein";

        /// <summary>
        /// An empty text hides the prompt once saddled; the key label comes from the configured
        /// bareback shortcut, or E without a plugin.
        /// </summary>
        public string GetHoverText()
        {
            if (!_tameable || HasSaddle())
            {
                return string.Empty;
            }

            string shortcut = BoarRidingPlugin.Instance != null
                ? BoarRidingPlugin.GetLocalizedShortcut(BoarRidingPlugin.Instance.BarebackShortcut.Value)
                : "E";
            return GetHoverName() + "\n[<color=yellow><b>" + shortcut + "</b></color>] " + Localization.instance.Localize("$boarriding_ride_bareback");
        }
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Refuses hold interactions, any held Shift, a saddled boar, a missing plugin, or a press
        /// while the configured bareback shortcut is not held. Only then is the ride started
        /// through the plugin.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || !_tameable || HasSaddle() || BoarRidingPlugin.Instance == null
                || !BoarRidingPlugin.Instance.BarebackShortcut.Value.IsPressed())
            {
                return false;
            }

            return BoarRidingPlugin.StartBarebackRide(_tameable, user);
        }

        /// <summary>
        /// Items go to the tameable only while it is unsaddled.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => _tameable && !HasSaddle() && _tameable.UseItem(user, item);
    }

    /// <summary>
    /// After every language setup, the plugin adds its strings for that language (__0).
    /// </summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage), new Type[] { typeof(string) })]
    internal static class BoarLocalizationLanguagePatch { private static void Postfix(Localization __instance, string __0) { BoarRidingPlugin.RegisterLocalization(__instance, __0); } }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        /// <summary>
        /// Registers localization before the network and boar setup on each scene Awake.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            BoarRidingPlugin.RegisterLocalization();
            BoarRidingPlugin.RegisterNetworkAndBoar(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class BoarSaddleNetworkCreatePatch
    {
        /// <summary>
        /// Builds network objects for the saddle item itself; all other prefabs and unknown hashes
        /// fall through to the game's CreateObject. The init ZDO is set before Instantiate so that
        /// the new ZNetView can take it up.
        /// </summary>
        private static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            if (__instance == null || zdo == null || zdo.GetPrefab() != BoarRidingPlugin.ItemPrefabName.GetStableHashCode())
            {
                return true;
            }

            GameObject prefab = __instance.GetPrefab(zdo.GetPrefab());
            if (!prefab)
            {
                return true;
            }

            try
            {
                ZNetView.m_useInitZDO = true;
                ZNetView.m_initZDO = zdo;
                __result = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                // An inactive prefab yields an inactive copy whose Awake has not run, so the copy
                // is activated before the ZDO is checked.
                if (__result && !__result.activeSelf)
                {
                    __result.SetActive(true);
                }

                // A still-set init ZDO is taken to mean no view claimed it; the copy is destroyed
                // and the game's own CreateObject runs instead.
                if (ZNetView.m_initZDO != null)
                {
                    if (__result)
                    {
                        UnityEngine.Object.Destroy(__result);
                    }

                    __result = null;
                    return true;
                }

                return false;
            }
            finally
            {
                // Reset on every path, including exceptions, so no later Instantiate picks up this
                // ZDO.
                ZNetView.m_initZDO = null;
                ZNetView.m_useInitZDO = false;
            }
        }
    }

    /// <summary>
    /// Runs after ObjectDB.Awake and again after CopyOtherDB, so both database paths get the saddle
    /// item and recipe.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch { private static void Postfix(ObjectDB __instance) { BoarRidingPlugin.RegisterItemAndRecipe(__instance); } }
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyPatch { private static void Postfix(ObjectDB __instance) { BoarRidingPlugin.RegisterItemAndRecipe(__instance); } }
    /// <summary>
    /// When the game finds no prefab for the saddle's hash, the plugin's saddle prefab is returned;
    /// other hashes are left as they are.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), new Type[] { typeof(int) })]
    internal static class BoarSaddleItemLookupPatch
    {
        private static void Postfix(int hash, ref GameObject __result)
        {
            if (!__result && hash == BoarRidingPlugin.ItemPrefabName.GetStableHashCode() && BoarRidingPlugin.SaddleItemPrefab)
            {
                __result = BoarRidingPlugin.SaddleItemPrefab;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "Save", new Type[] { typeof(ZPackage) })]
    internal static class BoarSaddleInventorySavePatch
    {
        // Before a saddle item (matched by its shared name token) is saved, its drop prefab is
        // pointed at the plugin's saddle prefab, if one exists.
        private static void Prefix(ItemDrop.ItemData __instance)
        {
            if (__instance == null || __instance.m_shared == null
                || __instance.m_shared.m_name != "$boarriding_saddle_name"
                || !BoarRidingPlugin.SaddleItemPrefab)
            {
                return;
            }

            __instance.m_dropPrefab = BoarRidingPlugin.SaddleItemPrefab;
        }
    }

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class BoarInstanceAwakePatch
    {
        /// <summary>
        /// Runs before Tameable's own Awake for objects whose name starts with Boar in any case,
        /// which includes clones. It links the first Sadle found, inactive ones included, and the
        /// saddle item.
        /// </summary>
        private static void Prefix(Tameable __instance)
        {
            if (__instance == null || !__instance.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Sadle[] saddles = __instance.GetComponentsInChildren<Sadle>(true);
            if (saddles.Length == 0)
            {
                BoarRidingPlugin.LogError("Spawned boar has no saddle mount.");
                return;
            }

            __instance.m_saddle = saddles[0];
            if (BoarRidingPlugin.SaddleItemPrefab)
            {
                __instance.m_saddleItem = BoarRidingPlugin.SaddleItemPrefab.GetComponent<ItemDrop>();
            }
        }

        /// <summary>
        /// Adds the progression component only once per boar.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            if (__instance == null || !__instance.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!__instance.GetComponent<BoarProgressionBehaviour>())
            {
                __instance.gameObject.AddComponent<BoarProgressionBehaviour>();
            }
        }
    }

    /// <summary>
    /// Calls the plugin's progression check at most once every two seconds; the first Update runs
    /// it at once because _nextUpdate starts at zero.
    /// </summary>
    internal sealed class BoarProgressionBehaviour : MonoBehaviour
    {
        private Character _character;
        private float _nextUpdate;
        private void Awake()
        {
            _character = GetComponent<Character>();
        }

        private void Update()
        {
            if (Time.time < _nextUpdate)
            {
                return;
            }

            _nextUpdate = Time.time + 2f;
            BoarRidingPlugin.EnsureBoarProgression(_character);
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class BoarProgressionHoverNamePatch
    {
        /// <summary>
        /// Appends the boar's progression level to its hover name when ShowBoarLevel is enabled;
        /// all other characters keep the game's name.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result)
        {
            if (__instance == null || BoarRidingPlugin.Instance == null || !BoarRidingPlugin.Instance.ShowBoarLevel.Value
                || !BoarRidingPlugin.IsBoar(__instance))
            {
                return;
            }

            __result += " – Level " + BoarRidingPlugin.GetBoarProgressionLevel(__instance);
        }
    }
}
