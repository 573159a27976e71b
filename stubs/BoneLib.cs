// Stand-in for BoneLib: the level hooks the host raises, the player's rig the host sets, and
// BoneMenu pages whose rows the host can press.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo
    {
        public string title;
    }

    public static class Hooking
    {
        public static Action<LevelInfo> OnLevelLoaded;
        public static Action OnLevelUnloaded;
    }

    public static class Player
    {
        public static Transform Head;
        public static Hand LeftHand, RightHand;
        public static BaseController LeftController, RightController;
        public static Health Health = new();
        /// <summary>The player's physics body, that a shockwave throws.</summary>
        public static Rigidbody Body;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        /// <summary>What the player's press on the row does.</summary>
        public abstract void OnElementSelected();
    }

    public sealed class Page : Element
    {
        public static Page Root = new("Root", Color.white);
        public readonly List<Element> Elements = new();
        public Page(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }
        public override void OnElementSelected() { }

        private T Add<T>(T e, string name, Color color) where T : Element
        {
            e.ElementName = name;
            e.ElementColor = color;
            Elements.Add(e);
            return e;
        }

        /// <summary>
        /// maxElements and createLink are ignored here, so the new page always becomes a row of
        /// this page; BoneLib adds a link row only when createLink is true.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true) =>
            Add(new Page(name, color), name, color);
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement { Value = startValue, Callback = callback }, name, color);
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment,
            float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement { Value = startValue, Increment = increment, MinValue = minValue,
                MaxValue = maxValue, Callback = callback }, name, color);
        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
            Add(new EnumElement { Value = startValue, Callback = callback }, name, color);
        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement { Callback = callback }, name, color);
    }

    public sealed class BoolElement : Element
    {
        public bool Value { get; set; }
        internal Action<bool> Callback;
        public override void OnElementSelected() => Callback(Value = !Value);
    }

    public sealed class FloatElement : Element
    {
        public float Value { get; set; }
        internal float Increment, MinValue, MaxValue;
        /// <summary>Steps up by the increment, within the bounds.</summary>
        public override void OnElementSelected() => Callback(Value = Math.Clamp(Value + Increment, MinValue, MaxValue));
        internal Action<float> Callback;
    }

    public sealed class EnumElement : Element
    {
        public Enum Value { get; set; }
        internal Action<Enum> Callback;
        public override void OnElementSelected()
        {
            var all = Enum.GetValues(Value.GetType());
            Callback(Value = (Enum)all.GetValue((Array.IndexOf(all, Value) + 1) % all.Length));
        }
    }

    public sealed class FunctionElement : Element
    {
        internal Action Callback;
        public override void OnElementSelected() => Callback();
    }
}
