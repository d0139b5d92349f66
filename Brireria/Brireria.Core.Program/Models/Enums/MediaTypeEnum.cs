/*
 * Lists the media types whose member names are the stored values. Mixed casing such as
 * OfficeControl and Android is part of those names.
 */
namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 媒体类型。WidgetData.Type 存的是成员名，名字即协议里的写法，不可改。
/// </summary>
public enum MediaTypeEnum
{
    /// <summary>
    /// Numbers follow declaration order, so inserting a member shifts the numbers of all later
    /// members.
    /// </summary>
    VIDEO,
    PICTURE_GROUP,
    RICH_TEXT,
    ARCH_TEXT,
    COLORFUL_TEXT,
    TABLE,
    DATABASE,
    RT_MEDIA,
    SIMPLE_RSS,
    SIMPLE_WEATHER,
    ANALOG_CLOCK,
    DIGITAL_CLOCK,
    COUNT_TIMER,
    COUNT_DOWNER,
    OfficeControl,
    PICTURE,
    GIF,
    AUDIO,
    FONT,
    HDMI,
    STREAM_MEDIA,
    HTML,
    Android,
    Live,
    GPS,
    Remote,
}
