using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Quavidex.ItemUpgrader
{
    /// <summary>Pointer hook that raises callbacks when the pointer enters or leaves.</summary>
    public sealed class ItemTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Action Enter;
        public Action Exit;
        /// <summary>
        /// Either callback may be left null; the event is then ignored.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { if (Enter != null) Enter(); }
        public void OnPointerExit(PointerEventData e) { if (Exit != null) Exit(); }
    }
}
