// A small working replacement for the DOTween tween library (DG.Tweening): the tweens the game's
// scripts start, advanced by the engine stand-in's frame step by the scaled delta time.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public enum Ease { OutQuad, Linear, InOutElastic }

    public enum LoopType { Yoyo }

    public enum RotateMode { Fast, FastBeyond360 }

    public class Tweener
    {
        internal Component target;
        internal float duration, delay, elapsed;
        internal int loops = 1;
        internal bool yoyo, relative, killed;
        internal Ease ease;
        internal Action onComplete;
        /// <summary>
        /// Reads the start value when the delay ends and gives the setter for a progress from 0 to 1.
        /// </summary>
        internal Func<Tweener, Action<float>> begin;
        Action<float> apply;

        public Tweener SetRelative(bool isRelative = true) { relative = isRelative; return this; }
        public Tweener SetEase(Ease type) { ease = type; return this; }
        public Tweener SetDelay(float seconds) { delay = seconds; return this; }
        /// <summary>
        /// A count of -1, which DOTween treats as endless looping, is not handled in this stub: the
        /// tween jumps to its end value and completes on its first step after the delay.
        /// </summary>
        public Tweener SetLoops(int count, LoopType type) { loops = count; yoyo = type == LoopType.Yoyo; return this; }
        public Tweener OnComplete(Action action) { onComplete = action; return this; }

        /// <summary>
        /// Advances the tween; true once its last loop has ended.
        /// </summary>
        internal bool Step(float dt)
        {
            elapsed += dt;
            if (elapsed < delay) return false;
            apply ??= begin(this);

            float progress = duration > 0 ? (elapsed - delay) / duration : loops;
            if (progress > loops - 1e-4f) progress = loops;
            int loop = Math.Min((int)progress, loops - 1);
            float f = progress - loop;
            if (yoyo && loop % 2 == 1) f = 1 - f;
            apply(Eased(f));
            return progress >= loops;
        }

        float Eased(float f)
        {
            if (ease == Ease.Linear) return f;
            if (ease == Ease.OutQuad) return 1 - (1 - f) * (1 - f);
            if (f <= 0 || f >= 1) return f;
            double wave = Math.Sin((20 * f - 11.125) * 2 * Math.PI / 4.5);
            return f < 0.5f ? (float)(-Math.Pow(2, 20 * f - 10) * wave / 2) : (float)(Math.Pow(2, -20 * f + 10) * wave / 2 + 1);
        }
    }

    public static class ShortcutExtensions
    {
        internal static readonly List<Tweener> running = new List<Tweener>();

        internal static void Step(float dt)
        {
            foreach (Tweener t in running.ToArray())
            {
                if (t.killed || t.target.destroyed) running.Remove(t);
                else if (t.Step(dt))
                {
                    running.Remove(t);
                    t.onComplete?.Invoke();
                }
            }
        }

        static Tweener Start(Component target, float duration, Func<Tweener, Action<float>> begin)
        {
            var t = new Tweener { target = target, duration = duration, begin = begin };
            running.Add(t);
            return t;
        }

        static Tweener To(Component target, float end, float duration, Func<float> get, Action<float> set) =>
            Start(target, duration, t =>
            {
                float from = get(), to = t.relative ? from + end : end;
                return f => set(from + (to - from) * f);
            });

        static Tweener To(Component target, Vector3 end, float duration, Func<Vector3> get, Action<Vector3> set) =>
            Start(target, duration, t =>
            {
                Vector3 from = get(), to = t.relative ? from + end : end;
                return f => set(from + (to - from) * f);
            });

        /// <summary>
        /// Turns about Z: FastBeyond360 turns the whole amount, the default the short way.
        /// </summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Start(target, duration, t =>
            {
                float from = target.angle, by = t.relative ? endValue.z : endValue.z - from;
                if (mode == RotateMode.Fast) by = ((by % 360) + 540) % 360 - 180;
                return f => target.angle = from + by * f;
            });

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            To(target, endValue, duration, () => target.localScale, v => target.localScale = v);

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            To(target, endValue, duration, () => target.position, v => target.position = v);

        public static Tweener DOFade(this Graphic target, float endValue, float duration) =>
            To(target, endValue, duration, () => target.color.a, a => target.color.a = a);

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration) =>
            To(target, endValue, duration, () => target.color.a, a => target.color.a = a);

        public static Tweener DOFillAmount(this Image target, float endValue, float duration) =>
            To(target, endValue, duration, () => target.fillAmount, v => target.fillAmount = v);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration) =>
            Start(target, duration, t =>
            {
                Color from = target.color;
                return f => target.color = new Color(from.r + (endValue.r - from.r) * f, from.g + (endValue.g - from.g) * f,
                    from.b + (endValue.b - from.b) * f, from.a + (endValue.a - from.a) * f);
            });

        public static void DOKill(this Component target) => running.Where(t => t.target == target).ToList().ForEach(t => t.killed = true);
    }
}
