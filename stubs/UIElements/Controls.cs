// Stands for UnityEngine.UIElements' controls: TextElement, Label, Button, the value fields
// (BaseField<T>, Toggle, Slider, IntegerField, DropdownField), ProgressBar and ScrollView. They
// hold their values and raise ChangeEvent<T> as Unity does; a ClickEvent works as a user's click
// (a Button invokes clicked, a Toggle flips). Nothing is drawn; dropdown menus never open.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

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

        public bool enableRichText { get; set; } = true;

        public bool displayTooltipWhenElided { get; set; } = true;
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

    /// <summary>
    /// A control holding a value. Setting value raises ChangeEvent&lt;T&gt; when it changes and the
    /// field is on a panel, as in Unity; SetValueWithoutNotify never does.
    /// </summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;
        private string _label;

        protected BaseField(string label)
        {
            focusable = true;
            labelElement = new Label();
            this.label = label;
        }

        public Label labelElement { get; }

        public string label
        {
            get => _label;
            set
            {
                _label = value;
                labelElement.text = value ?? string.Empty;
                if (!string.IsNullOrEmpty(value) && labelElement.hierarchy.parent == null)
                {
                    hierarchy.Insert(0, labelElement);
                }
                else if (string.IsNullOrEmpty(value) && labelElement.hierarchy.parent != null)
                {
                    labelElement.RemoveFromHierarchy();
                }
            }
        }

        protected TValueType rawValue
        {
            get => _value;
            set => _value = value;
        }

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
                    using var evt = ChangeEvent<TValueType>.GetPooled(_value, value);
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
        public Toggle() : this(null) { }

        public Toggle(string label) : base(label)
        {
            RegisterCallback<ClickEvent>(OnClick);
        }

        public string text { get; set; }

        private void OnClick(ClickEvent evt)
        {
            value = !value;
        }
    }

    public enum SliderDirection { Horizontal, Vertical }

    /// <summary>A value kept between lowValue and highValue.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType _lowValue;
        private TValueType _highValue;

        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : base(label)
        {
            _lowValue = start;
            _highValue = end;
            this.direction = direction;
            this.pageSize = pageSize;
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

        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }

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
        public Slider() : this(null) { }

        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : this(null, start, end, direction, pageSize) { }

        public Slider(string label, float start = 0, float end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction, pageSize) { }
    }

    public class IntegerField : BaseField<int>
    {
        public IntegerField() : this(null) { }

        public IntegerField(int maxLength) : this(null, maxLength) { }

        public IntegerField(string label, int maxLength = -1) : base(label)
        {
            this.maxLength = maxLength;
        }

        /// <summary>When set, the value changes on submit or blur rather than on each keystroke.</summary>
        public bool isDelayed { get; set; }
        public int maxLength { get; set; }
        public bool isReadOnly { get; set; }
        public string text => value.ToString();
    }

    /// <summary>
    /// A choice among strings. index follows value's position in choices. The shown text is
    /// value passed through formatSelectedValueCallback, which runs whenever value is set and when
    /// the callback is assigned, as in Unity.
    /// </summary>
    public class DropdownField : BaseField<string>
    {
        private List<string> _choices = new();
        private Func<string, string> _formatSelectedValueCallback;

        public DropdownField() : this((string)null) { }

        public DropdownField(string label) : base(label) { }

        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultValue, formatSelectedValueCallback, formatListItemCallback) { }

        public DropdownField(string label, List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(label)
        {
            this.choices = choices ?? throw new ArgumentNullException(nameof(choices));
            SetValueWithoutNotify(defaultValue);
            this.formatListItemCallback = formatListItemCallback;
            this.formatSelectedValueCallback = formatSelectedValueCallback;
        }

        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }

        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(label)
        {
            this.choices = choices ?? throw new ArgumentNullException(nameof(choices));
            index = defaultIndex;
            this.formatListItemCallback = formatListItemCallback;
            this.formatSelectedValueCallback = formatSelectedValueCallback;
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

        public Func<string, string> formatListItemCallback { get; set; }

        public Func<string, string> formatSelectedValueCallback
        {
            get => _formatSelectedValueCallback;
            set
            {
                _formatSelectedValueCallback = value;
                UpdateText();
            }
        }

        /// <summary>The text shown for the selected value.</summary>
        public string text { get; private set; } = string.Empty;

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            UpdateText();
        }

        private void UpdateText()
        {
            text = _formatSelectedValueCallback != null ? _formatSelectedValueCallback(value) : value ?? string.Empty;
        }
    }

    public class ProgressBar : VisualElement, INotifyValueChanged<float>
    {
        private float _value;

        public ProgressBar()
        {
            AddToClassList("unity-progress-bar");
        }

        public string title { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;

        public virtual float value
        {
            get => _value;
            set
            {
                if (_value.Equals(value))
                {
                    return;
                }

                if (panel != null)
                {
                    using var evt = ChangeEvent<float>.GetPooled(_value, value);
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

        public void SetValueWithoutNotify(float newValue)
        {
            _value = newValue;
        }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>
    /// Children go into contentContainer, inside contentViewport. Nothing scrolls: there is no
    /// layout.
    /// </summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _contentContainer;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            hierarchy.Add(contentViewport);
            _contentContainer = new VisualElement { name = "unity-content-container" };
            contentViewport.hierarchy.Add(_contentContainer);
        }

        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public Vector2 scrollOffset { get; set; }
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
