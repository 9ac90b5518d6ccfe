// Stands for UnityEngine.UIElements' controls (Label, Button, the value fields, ProgressBar,
// ScrollView): they hold values and raise ChangeEvent<T>; a ClickEvent clicks a Button or Toggle.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T> { }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;

        /// <summary>
        /// Rich text is off by default here, unlike Unity's TextElement, where enableRichText
        /// starts as true.
        /// </summary>
        public bool enableRichText { get; set; }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        /// <summary>Invoked by a click on the button or on anything inside it.</summary>
        public event Action clicked;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null)
            {
                clicked += clickEvent;
            }
            RegisterCallback<ClickEvent>(OnClick);
        }

        private void OnClick(ClickEvent evt)
        {
            clicked?.Invoke();
        }
    }

    /// <summary>Setting value raises ChangeEvent&lt;T&gt; when it changes on a panel; SetValueWithoutNotify never does.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField()
        {
            focusable = true;
        }

        protected TValueType rawValue => _value;

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value))
                {
                    return;
                }

                if (panel != null)
                {
                    using var evt = ChangeEvent<TValueType>.GetPooled(value);
                    evt.target = this;
                    SetValueWithoutNotify(value);
                    SendEvent(evt);
                }
                else
                {
                    SetValueWithoutNotify(value);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle()
        {
            RegisterCallback<ClickEvent>(OnClick);
        }

        private void OnClick(ClickEvent evt)
        {
            value = !value;
        }
    }

    /// <summary>A value kept between lowValue and highValue.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType _lowValue;
        private TValueType _highValue;

        protected BaseSlider(TValueType start, TValueType end)
        {
            _lowValue = start;
            _highValue = end;
            SetValueWithoutNotify(start);
        }

        public TValueType lowValue
        {
            get => _lowValue;
            set
            {
                _lowValue = value;
                this.value = rawValue;
            }
        }

        public TValueType highValue
        {
            get => _highValue;
            set
            {
                _highValue = value;
                this.value = rawValue;
            }
        }

        public override TValueType value
        {
            get => base.value;
            set => base.value = Clamp(value);
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(Clamp(newValue));
        }

        private TValueType Clamp(TValueType v)
        {
            var min = _lowValue.CompareTo(_highValue) <= 0 ? _lowValue : _highValue;
            var max = _lowValue.CompareTo(_highValue) <= 0 ? _highValue : _lowValue;
            if (v.CompareTo(min) < 0)
            {
                return min;
            }
            return v.CompareTo(max) > 0 ? max : v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : base(0, 10) { }
    }

    public class IntegerField : BaseField<int>
    {
        /// <summary>In Unity, the value changes on submit or blur rather than on each keystroke; nothing types here.</summary>
        public bool isDelayed { get; set; }
        public int maxLength { get; set; }
    }

    /// <summary>A choice among strings; the format callback runs whenever value is set, as in Unity.</summary>
    public class DropdownField : BaseField<string>
    {
        private List<string> _choices = new();
        private Func<string, string> _formatSelectedValueCallback;

        public DropdownField() { }

        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null)
        {
            this.choices = choices ?? throw new ArgumentNullException(nameof(choices));
            index = defaultIndex;
            _formatSelectedValueCallback = formatSelectedValueCallback;
            UpdateText();
        }

        public List<string> choices
        {
            get => _choices;
            set => _choices = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>Position of value in choices, -1 when it is not one of them.</summary>
        public int index
        {
            get => _choices.IndexOf(value);
            set
            {
                if (value != index)
                {
                    this.value = value >= 0 && value < _choices.Count ? _choices[value] : null;
                }
            }
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            UpdateText();
        }

        // Nothing shows the text; the scripts' callback still runs, as in Unity.
        private void UpdateText()
        {
            _formatSelectedValueCallback?.Invoke(value);
        }
    }

    /// <summary>Its value behaves as a field's (ChangeEvent on a panel); unlike a field it takes no focus.</summary>
    public class ProgressBar : BaseField<float>
    {
        public ProgressBar()
        {
            focusable = false;
        }
    }

    /// <summary>Children go into contentContainer, inside contentViewport; nothing scrolls.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _contentContainer;

        public ScrollView()
        {
            contentViewport = new VisualElement();
            hierarchy.Add(contentViewport);
            _contentContainer = new VisualElement();
            contentViewport.hierarchy.Add(_contentContainer);
        }
        public VisualElement contentViewport { get; }

        public override VisualElement contentContainer => _contentContainer;

        public void ScrollTo(VisualElement child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            if (!_contentContainer.Contains(child))
            {
                throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            }
        }
    }
}
