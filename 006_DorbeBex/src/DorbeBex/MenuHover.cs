/*
 * Pointer events only set a hover flag, and Update eases the label toward the matching colour and
 * offset on unscaled time, so menus still animate while paused.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace DorbeBex
{
    public class MenuHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public TextMeshProUGUI Label; bool m_Over;
        public void OnPointerEnter(PointerEventData e) { m_Over = true; Sfx.Tick(); }
        public void OnPointerExit (PointerEventData e) { m_Over = false; }
        void Update()
        {
            if (!Label) return;
            // Lerping by 12 times frame time closes a fixed share of the gap each frame: about 20%
            // per frame at 60 fps.
            Label.color = Color.Lerp(Label.color, m_Over ? Ui.GoldText : Ui.Cream, Time.unscaledDeltaTime * 12);
            var r = Label.rectTransform;
            r.anchoredPosition = Vector2.Lerp(r.anchoredPosition, new Vector2(m_Over ? 18 : 0, 0), Time.unscaledDeltaTime * 12);
        }
    }

    public class Pulse : MonoBehaviour
    {
        void Update()
        {
            // Scale swings between 0.96 and 1.04 while z stays 1.
            float k = 1 + Mathf.Sin(Time.unscaledTime * 1.6f) * 0.04f;
            transform.localScale = new Vector3(k, k, 1);
        }
    }

    public static class Ext
    {
        /// <summary>
        /// Runs the action, then returns the same value for chaining.
        /// </summary>
        public static T Also<T>(this T t, System.Action<T> a) { a(t);
            return t; }
    }
}
