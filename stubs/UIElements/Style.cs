// Stands for UnityEngine.UIElements' style values: inline style (IStyle), style value types and
// the resolved style. There is no style sheet and no layout engine: resolvedStyle gives the inline
// value, else the default (0 for sizes, since nothing is laid out).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    public enum LengthUnit { Pixel, Percent }

    public enum DisplayStyle { Flex, None }

    public enum Visibility { Visible, Hidden }

    public enum Position { Relative, Absolute }

    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }

    public enum Wrap { NoWrap, Wrap, WrapReverse }

    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }

    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }

    public enum Overflow { Visible, Hidden }

    public enum WhiteSpace { Normal, NoWrap }

    public enum TextOverflow { Clip, Ellipsis }

    public struct Length : IEquatable<Length>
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

        public static implicit operator Length(float value) => new Length(value);

        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => unit == LengthUnit.Percent ? $"{value}%" : $"{value}px";
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(float value) : this(new Length(value)) { }

        public StyleLength(Length value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleLength(float value) => new StyleLength(value);
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);

        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength other) => value == other.value && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            value = 0;
            this.keyword = keyword;
        }

        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);

        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat other) => value.Equals(other.value) && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleFloat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleInt : IEquatable<StyleInt>
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleInt(int value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleInt(StyleKeyword keyword)
        {
            value = 0;
            this.keyword = keyword;
        }

        public static implicit operator StyleInt(int value) => new StyleInt(value);
        public static implicit operator StyleInt(StyleKeyword keyword) => new StyleInt(keyword);

        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
        public bool Equals(StyleInt other) => value == other.value && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleInt other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleColor(Color value) => new StyleColor(value);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);

        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor other) => value.Equals(other.value) && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleColor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);

        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> other) => EqualityComparer<T>.Default.Equals(value, other.value) && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    /// <summary>
    /// An image a background shows: a texture, a render texture or a sprite.
    /// </summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }
        public Sprite sprite { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };

        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background other) => ReferenceEquals(texture, other.texture) && ReferenceEquals(renderTexture, other.renderTexture) && ReferenceEquals(sprite, other.sprite);
        public override bool Equals(object obj) => obj is Background other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(texture, renderTexture, sprite);
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Background v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }

        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);

        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
        public bool Equals(StyleBackground other) => value == other.value && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleBackground other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    /// <summary>
    /// The inline style of an element.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength bottom { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleLength width { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    /// <summary>
    /// The values an element is drawn with. Without style sheets or layout these are the inline
    /// values, and the defaults (0 for sizes) where nothing is set inline.
    /// </summary>
    public interface IResolvedStyle
    {
        Align alignItems { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        float bottom { get; }
        float left { get; }
        float right { get; }
        float top { get; }
        Color color { get; }
        DisplayStyle display { get; }
        FlexDirection flexDirection { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        float fontSize { get; }
        float height { get; }
        float width { get; }
        StyleFloat maxHeight { get; }
        StyleFloat maxWidth { get; }
        StyleFloat minHeight { get; }
        StyleFloat minWidth { get; }
        Justify justifyContent { get; }
        float marginBottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginTop { get; }
        float opacity { get; }
        Position position { get; }
        Color unityBackgroundImageTintColor { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
    }

    internal sealed class InlineStyle : IStyle, IResolvedStyle
    {
        public StyleEnum<Align> alignContent { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleLength flexBasis { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;

        // Pixel lengths resolve to their value; percentages and keywords need a layout, so 0.
        // Properties never set inline hold StyleKeyword.Null, as Unity's inline style reports them.
        private static float Px(StyleLength l) => l.keyword == StyleKeyword.Undefined && l.value.unit == LengthUnit.Pixel ? l.value.value : 0f;

        Align IResolvedStyle.alignItems => alignItems.value;
        Color IResolvedStyle.backgroundColor => backgroundColor.value;
        Background IResolvedStyle.backgroundImage => backgroundImage.value;
        float IResolvedStyle.bottom => Px(bottom);
        float IResolvedStyle.left => Px(left);
        float IResolvedStyle.right => Px(right);
        float IResolvedStyle.top => Px(top);
        Color IResolvedStyle.color => color.value;
        DisplayStyle IResolvedStyle.display => display.value;
        FlexDirection IResolvedStyle.flexDirection => flexDirection.value;
        float IResolvedStyle.flexGrow => flexGrow.value;
        float IResolvedStyle.flexShrink => flexShrink.keyword == StyleKeyword.Undefined ? flexShrink.value : 1f;
        float IResolvedStyle.fontSize => Px(fontSize);
        float IResolvedStyle.height => Px(height);
        float IResolvedStyle.width => Px(width);
        StyleFloat IResolvedStyle.maxHeight => Px(maxHeight);
        StyleFloat IResolvedStyle.maxWidth => Px(maxWidth);
        StyleFloat IResolvedStyle.minHeight => Px(minHeight);
        StyleFloat IResolvedStyle.minWidth => Px(minWidth);
        Justify IResolvedStyle.justifyContent => justifyContent.value;
        float IResolvedStyle.marginBottom => Px(marginBottom);
        float IResolvedStyle.marginLeft => Px(marginLeft);
        float IResolvedStyle.marginRight => Px(marginRight);
        float IResolvedStyle.marginTop => Px(marginTop);
        float IResolvedStyle.opacity => opacity.keyword == StyleKeyword.Undefined ? opacity.value : 1f;
        Position IResolvedStyle.position => position.value;
        Color IResolvedStyle.unityBackgroundImageTintColor => unityBackgroundImageTintColor.keyword == StyleKeyword.Undefined ? unityBackgroundImageTintColor.value : new Color(1f, 1f, 1f, 1f);
        Visibility IResolvedStyle.visibility => visibility.value;
        WhiteSpace IResolvedStyle.whiteSpace => whiteSpace.value;
    }
}
