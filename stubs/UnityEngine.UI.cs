// Stand-in for UnityEngine.UI, UnityEngine.Events and UnityEngine.AI, not Unity: UI parts hold
// their values, events call their listeners, and the NavMesh is the ground plane y = 0.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction a) { _calls.Add(a); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke() { foreach (var a in _calls.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool supportRichText { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Finds the point of the ground plane under or over the source, if it lies within range.</summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(source.x, 0f, source.z) };
            return Mathf.Abs(source.y) <= maxDistance;
        }
    }

    public class NavMeshAgent : Behaviour { }
}
