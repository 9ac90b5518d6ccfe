// Stands for UnityEngine.UIElements' inline style (IStyle), style values and resolved style: with
// no style sheet or layout, resolvedStyle gives the inline value (0 for non-pixel sizes).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum LengthUnit { Pixel, Percent }

    public enum DisplayStyle { Flex, None }

    public enum Visibility { Visible, Hidden }

    public enum Position { Relative, Absolute }

    /// <summary>
    /// Unity's FlexDirection also has ColumnReverse and RowReverse, between Column and Row, so Row
    /// is 1 here but 2 in Unity; code that casts it to a number sees different values.
    /// </summary>
    public enum FlexDirection { Column, Row }

    public enum Align { Auto, Center }

    public enum Justify { FlexStart, Center }

    public enum Overflow { Visible, Hidden }

    public enum WhiteSpace { Normal }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
    }

    public struct StyleLength
    {
        public Length value { get; set; }

        public StyleLength(float value) : this(new Length(value)) { }

        public StyleLength(Length value)
        {
            this.value = value;
        }

        public static implicit operator StyleLength(float value) => new StyleLength(value);
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
    }

    public struct StyleFloat
    {
        public float value { get; set; }

        public StyleFloat(float value)
        {
            this.value = value;
        }

        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
    }

    public struct StyleColor
    {
        public Color value { get; set; }

        public StyleColor(Color value)
        {
            this.value = value;
        }

        public static implicit operator StyleColor(Color value) => new StyleColor(value);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }

        public StyleEnum(T value)
        {
            this.value = value;
        }

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);

        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        /// <summary>
        /// Equality compares only the enum value; Unity's StyleEnum also holds and compares a style
        /// keyword, which this stub does not have.
        /// </summary>
        public bool Equals(StyleEnum<T> other) => EqualityComparer<T>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
    }

    // Backgrounds hold nothing: nothing is drawn.
    public struct Background
    {
        public static Background FromRenderTexture(RenderTexture rt) => default;
    }

    public struct StyleBackground
    {
        /// <summary>
        /// Both constructors ignore their argument, so a background image set through style keeps
        /// nothing, unlike Unity, where StyleBackground holds the given texture or sprite.
        /// </summary>
        public StyleBackground(Background v) { }

        public StyleBackground(Sprite v) { }
    }

    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleLength bottom { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleLength width { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength marginLeft { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float height { get; }
        float width { get; }
        StyleFloat minWidth { get; }
        Visibility visibility { get; }
    }

    internal sealed class InlineStyle : IStyle, IResolvedStyle
    {
        public StyleEnum<Align> alignItems { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength left { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleLength width { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }

        // Pixel lengths resolve to their value; percentages need a layout, so 0.
        private static float Px(StyleLength l) => l.value.unit == LengthUnit.Pixel ? l.value.value : 0f;

        DisplayStyle IResolvedStyle.display => display.value;
        float IResolvedStyle.height => Px(height);
        float IResolvedStyle.width => Px(width);
        StyleFloat IResolvedStyle.minWidth => Px(minWidth);
        Visibility IResolvedStyle.visibility => visibility.value;
    }
}
