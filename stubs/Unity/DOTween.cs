// Stand-in of DOTween (not DOTween): the one shortcut the plugin uses, Transform.DOPunchScale — the scale
// swings around its start value, damped, for the duration (in game time), then returns to it.
using System.Collections;
using UnityEngine;

namespace DG.Tweening
{
    public class Tween
    {
        public bool IsActive() { return active; }
        public bool IsPlaying() { return active; }
        internal bool active = true;
        /// <summary>
        /// complete is ignored, and after any Kill the coroutine puts back the start scale on its
        /// next step; DOTween's Kill(false) leaves the scale where it stopped.
        /// </summary>
        public void Kill(bool complete = false) { active = false; }
    }
    public class Tweener : Tween { }

    public static class ShortcutExtensions
    {
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            var tween = new Tweener();
            if (target == null) { tween.active = false; return tween; }
            var runner = target.GetComponent<MonoBehaviour>() ?? Object.FindObjectOfType<MonoBehaviour>();
            if (runner == null) { tween.active = false; return tween; }
            runner.StartCoroutine(Punch(tween, target, target.localScale, punch, duration, vibrato, elasticity));
            return tween;
        }

        static IEnumerator Punch(Tween tween, Transform target, Vector3 start, Vector3 punch, float duration, int vibrato, float elasticity)
        {
            float t = 0f;
            while (tween.active && t < duration && target != null)
            {
                float k = t / duration;
                float swing = Mathf.Sin(k * Mathf.PI * 2f * Mathf.Max(1, vibrato) / 2f) * (1f - k * Mathf.Clamp01(elasticity));
                target.localScale = start + punch * swing * (1f - k);
                yield return null;
                t += Time.deltaTime;
            }
            if (target != null) target.localScale = start;
            tween.active = false;
        }
    }
}
