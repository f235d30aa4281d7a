// Stand-in for the DOTween library's transform tweens: there is no animation here, so each tween
// ends at once at its end value.
using UnityEngine;

namespace DG.Tweening
{
    public class Tween
    {
    }

    public static class ShortcutExtensions
    {
        public static Tween DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            target.localPosition = endValue;
            return new Tween();
        }

        public static Tween DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration)
        {
            target.localRotation = endValue;
            return new Tween();
        }

        public static Tween DOScale(this Transform target, float endValue, float duration)
        {
            target.localScale = Vector3.one * endValue;
            return new Tween();
        }
    }
}
