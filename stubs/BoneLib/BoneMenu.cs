// Stand-in for BoneLib's BoneMenu, the game's in-game menu that the mods add their pages to. Pages
// keep their elements and linked sub-pages by name, in order, so that a host can show and press them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Page : Element
    {
        // The host makes a fresh root for each game it starts.
        public static Page Root = new Page("Root");

        public Page(string name) : base(name)
        {
        }

        public List<Element> Elements { get; } = new();

        // A sub-page shows among the elements through its link; without one nothing reaches it.
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name);
            if (createLink)
            {
                Elements.Add(page);
            }
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) =>
            Add(new BoolElement(name, startingValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment,
            float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, startingValue, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;
        private T _value;

        protected ValueElement(string name, T value, Action<T> callback) : base(name)
        {
            _value = value;
            _callback = callback;
        }

        // Writing raises the callback only when the value changes, so a callback that writes its
        // own element back comes to an end.
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _callback?.Invoke(value);
            }
        }
    }

    public class BoolElement : ValueElement<bool>
    {
        public BoolElement(string name, bool value, Action<bool> callback) : base(name, value, callback)
        {
        }
    }

    public class FloatElement : ValueElement<float>
    {
        public FloatElement(string name, float value, Action<float> callback) : base(name, value, callback)
        {
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Action callback) : base(name)
        {
            _callback = callback;
        }

        // The label-only buttons of the mods have no callback and do nothing when pressed.
        public void Press() => _callback?.Invoke();
    }
}
