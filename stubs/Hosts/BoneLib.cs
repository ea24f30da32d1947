// Stand-in for the menu library (BoneLib): the local player's rig and a menu of pages whose controls
// hold their value and call back when a player changes them. Nothing is drawn.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager;
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string ElementName;
        public Color ElementColor;
    }

    public class Page : Element
    {
        /// <summary>
        /// Null until the host makes the menu ready.
        /// </summary>
        public static Page Root;
        public readonly List<Element> Elements = new List<Element>();

        private T Add<T>(T element, string name, Color color) where T : Element
        {
            element.ElementName = name;
            element.ElementColor = color;
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color)
        {
            return Add(new Page(), name, color);
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            return Add(new BoolElement { Value = startValue, callback = callback }, name, color);
        }

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
        {
            return Add(new IntElement { Value = startValue, Increment = increment, MinValue = minValue, MaxValue = maxValue, callback = callback }, name, color);
        }
    }

    public class BoolElement : Element
    {
        public bool Value;
        internal Action<bool> callback;

        public void SetValue(bool value)
        {
            Value = value;
            callback?.Invoke(value);
        }
    }

    public class IntElement : Element
    {
        public int Value;
        public int Increment;
        public int MinValue;
        public int MaxValue;
        internal Action<int> callback;

        /// <summary>
        /// Lands on the nearest value the +/- buttons can reach: a step from the minimum, within
        /// the bounds.
        /// </summary>
        public void SetValue(int value)
        {
            Value = Mathf.Clamp(MinValue + Mathf.RoundToInt((value - MinValue) / (float)Increment) * Increment, MinValue, MaxValue);
            callback?.Invoke(Value);
        }
    }
}
