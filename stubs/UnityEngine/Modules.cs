// Stand-ins for UnityEngine's module namespaces that the mod uses: Rendering (volumes and shadow
// mode), Rendering.HighDefinition (ColorAdjustments), AI (NavMesh on an open, flat-free world where
// every point is walkable and every path is a straight line), InputSystem (actions whose pressed
// state the host sets), and TMPro (a text label).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Geometry = 2000 }
    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }
    public class VolumeComponent : ScriptableObject { }
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored, so parameters keep their override state. In HDRP,
        /// passing true marks every parameter of the new component as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }
    public class VolumeParameter<T>
    {
        public bool overrideState;
        public T value;
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        /// <summary>
        /// The min and max are ignored, so out-of-range values are kept, whereas HDRP's
        /// ClampedFloatParameter clamps its value into that range.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max) : base(value) { }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0, -100, 100);
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public struct NavMeshHit { public Vector3 position; }
    public struct NavMeshQueryFilter { public int agentTypeID { get; set; } public int areaMask { get; set; } }
    public struct NavMeshBuildSettings { public int agentTypeID; }
    public struct OffMeshLinkData { public Vector3 startPos; public Vector3 endPos; public bool valid; }
    public class NavMeshPath
    {
        public Vector3[] corners = Array.Empty<Vector3>();
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static int GetSettingsCount() => 1;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = 0 };
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        // No edges: a ray along the mesh never leaves it.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = targetPosition };
            return false;
        }
    }
    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
        public float radius = 0.5f, height = 2, speed = 3.5f, acceleration = 8, stoppingDistance;
        public bool autoBraking = true, autoTraverseOffMeshLink = true, updatePosition = true, updateRotation = true, isStopped;
        public Vector3 nextPosition, destination;
        bool placed, hasPath;
        public bool isOnNavMesh => placed && isActiveAndEnabled;
        /// <summary>
        /// Always false here, so agents never report being on an off-mesh link, even where
        /// OffMeshLink components exist.
        /// </summary>
        public bool isOnOffMeshLink => false;
        public OffMeshLinkData currentOffMeshLinkData => default(OffMeshLinkData);
        public bool Warp(Vector3 newPosition) { nextPosition = newPosition; if (updatePosition) transform.position = newPosition; placed = true; return true; }
        /// <summary>
        /// The path is ready at once, with none of Unity's pending frames. The desiredVelocity
        /// below then heads straight at the destination at full speed, ignoring acceleration.
        /// </summary>
        public bool SetDestination(Vector3 target) { destination = target; hasPath = placed; return placed; }
        public Vector3 desiredVelocity
        {
            get
            {
                if (!hasPath || isStopped) return Vector3.zero;
                Vector3 to = destination - nextPosition;
                return to.magnitude <= stoppingDistance ? Vector3.zero : to.normalized * speed;
            }
        }
        void OnEnable() { placed = true; nextPosition = transform.position; }
    }
    public class OffMeshLink : Behaviour
    {
        public bool activated = true, biDirectional = true;
        public Transform startTransform, endTransform;
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public class InputAction
    {
        public string name;
        bool pressed;
        public InputAction(string name = null) { this.name = name; }
        public bool IsPressed() => pressed;
        /// The host's part: the player holds or lets go of the bound control.
        public void SetPressed(bool value) => pressed = value;
        public struct CallbackContext
        {
            readonly InputAction source;
            readonly InputActionPhase phase;
            public CallbackContext(InputAction action, InputActionPhase phase) { source = action; this.phase = phase; }
            public InputAction action => source;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public class TMP_FontAsset : ScriptableObject { }
    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36, alpha = 1;
        public Color color = Color.white;
        public TextAlignmentOptions alignment;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
}
