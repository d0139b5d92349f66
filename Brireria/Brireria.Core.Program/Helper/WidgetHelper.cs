/*
 * Reads a widget's type string and its typed metadata to collect font family names, and recomputes
 * the GMT offset of clock widgets. GetFontsByWidget compares WidgetData.Type with MediaTypeEnum
 * names; for PICTURE_GROUP it also compares OriginalType. It then reads the matching metadata
 * class through GetMetadata and appends the first family of each text style found to the caller's
 * list. When metadata is missing, the call logs this and returns without adding anything.
 * SummerTimeConversion recomputes Gmt on analog and digital clock metadata from the stored
 * TimeZone, using TimeZoneTool.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using System.Collections.Generic;
using System.Linq;

namespace Brireria.Core.Program.Helper
{
    public static class WidgetHelper
    {
        /// <summary>
        /// Only appends to fontFamilyList and never clears or deduplicates it, so two widgets that
        /// use the same font add that name twice. Types that are not listed add nothing.
        /// </summary>
        public static void GetFontsByWidget(List<string> fontFamilyList, WidgetData WidgetItem)
        {
            // A PICTURE_GROUP counts as colourful text when its OriginalType says so. This block
            // is separate from the else-if chain below. When the family list is empty, control
            // falls through, but none of the later conditions can match, so nothing is added.
            if(WidgetItem.Type == MediaTypeEnum.COLORFUL_TEXT.ToString() ||
                (WidgetItem.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && WidgetItem.OriginalType == MediaTypeEnum.COLORFUL_TEXT.ToString())
                )
            {
                var metadata = WidgetItem.GetMetadata<Brireria.Core.Program.Models.JsonModel.ColorfulText.ColorfulTextMediaInfo>();

                if(metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }
                
                // Only the first family is taken; a Family list of two names adds just the first
                // one.
                if (metadata.ContentInfo.TextProperty.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.ContentInfo.TextProperty.Font.Family[0]);
                    return;
                }
            }

            // Rich text holds one attribute set per text run, so each run adds its first family
            // and one widget can add several names.
            if(WidgetItem.Type == MediaTypeEnum.ARCH_TEXT.ToString()
                || (WidgetItem.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && WidgetItem.OriginalType == MediaTypeEnum.ARCH_TEXT.ToString()))
            {
                var metadata = WidgetItem.GetMetadata<Brireria.Core.Program.Models.JsonModel.RichText.RichTextInfo>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                if (metadata.Content.TextAttributes != null)
                {
                    
                    foreach(var item in metadata.Content.TextAttributes)
                    {
                        // The null-conditional chain skips runs that lack attributes, a font or a
                        // family; empty names are skipped as well.
                        var fontFamily = item?.TextInfo?.Font?.Family?.FirstOrDefault();

                        if (!string.IsNullOrEmpty(fontFamily))
                        {
                            fontFamilyList.Add(fontFamily);
                        }
                    }
                }
            }

            else if (WidgetItem.Type == MediaTypeEnum.TABLE.ToString())
            {
                // Table attributes hold Font directly rather than through TextInfo; each attribute
                // adds its first non-empty family.
                var metadata = WidgetItem.GetMetadata<Brireria.Core.Program.Models.JsonModel.Table.TableInfo>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                if (metadata.Content.TextAttributes != null)
                {
                    foreach (var item in metadata.Content.TextAttributes)
                    {
                        var fontFamily = item?.Font?.Family?.FirstOrDefault();

                        if (!string.IsNullOrEmpty(fontFamily))
                        {
                            fontFamilyList.Add(fontFamily);
                        }
                    }
                }
            }

            else if (WidgetItem.Type == MediaTypeEnum.SIMPLE_WEATHER.ToString())
            {
                var metadata = WidgetItem.GetMetadata<Models.JsonModel.WeatherMedia.WeatherMediaInfo>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                // There is a single text style, so only its first family is added.
                if (metadata.TextInfo.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextInfo.Font.Family[0]);
                    return;
                }
            }

            else if (WidgetItem.Type == MediaTypeEnum.ANALOG_CLOCK.ToString())
            {
                var metadata = WidgetItem.GetMetadata<Models.JsonModel.AnalogClockMedia.AnalogClock>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                // An analog clock can add two names, one from the clock text and one from the date
                // text, and each is checked on its own.
                if(metadata.Text.TextAttributes.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.Text.TextAttributes.Font.Family[0]);
                }

                if (metadata.Date.TextAttributes.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.Date.TextAttributes.Font.Family[0]);
                    return;
                }
            }

            else if (WidgetItem.Type == MediaTypeEnum.DIGITAL_CLOCK.ToString())
            {
                var metadata = WidgetItem.GetMetadata<Models.JsonModel.DigitalClockMedia.DigitalClock>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                // A digital clock has one text style, so it adds its first family only.
                if (metadata.TextAttributes.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextAttributes.Font.Family[0]);
                    return;
                }
            }

            else if (WidgetItem.Type == MediaTypeEnum.RT_MEDIA.ToString())
            {
                var metadata = WidgetItem.GetMetadata<Models.JsonModel.WeatherMedia.RealTimeMedia.RealTimeMediaInfo>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                // Like the weather widget, this reads only TextInfo and adds at most one name.
                if (metadata.TextInfo.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextInfo.Font.Family[0]);
                    return;
                }
            }

            else if(WidgetItem.Type == MediaTypeEnum.COUNT_TIMER.ToString())
            {
                var metadata = WidgetItem.GetMetadata<Models.JsonModel.TimerMedia.TimerMedia>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                if (metadata.TextInfo.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextInfo.Font.Family[0]);
                    return;
                }
            }

            else if(WidgetItem.Type == MediaTypeEnum.COUNT_DOWNER.ToString())
            {
                var metadata = WidgetItem.GetMetadata<Models.JsonModel.CountdownMedia.Countdown>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                // A countdown adds at most the first family of its single text style.
                if (metadata.TextAttributes.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextAttributes.Font.Family[0]);
                    return;
                }
            }

            else if(WidgetItem.Type == MediaTypeEnum.SIMPLE_RSS.ToString())
            {
                var metadata = WidgetItem.GetMetadata<Models.JsonModel.RSS.RssMediaInfo>();
                if (metadata == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{WidgetItem.Type} GetMetadata == null");
                    return;
                }

                // RSS can add up to three names, in the order title, publish time, then body.
                if (metadata.TextAttributes.Title.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextAttributes.Title.Font.Family[0]);
                }

                if (metadata.TextAttributes.PubTime.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextAttributes.PubTime.Font.Family[0]);
                }
                if (metadata.TextAttributes.Body.Font.Family.Count > 0)
                {
                    fontFamilyList.Add(metadata.TextAttributes.Body.Font.Family[0]);
                }
            }
        }

        /// <summary>
        /// 夏令时夏令时修复
        /// </summary>
        public static void SummerTimeConversion(WidgetData widgetItem)
        {
            // Only analog and digital clocks are handled; for any other type the method does
            // nothing.
            if (widgetItem.Type == MediaTypeEnum.ANALOG_CLOCK.ToString())
            {
                var analogClock = widgetItem.GetMetadata<Models.JsonModel.AnalogClockMedia.AnalogClock>();
                if (analogClock == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{widgetItem.Type} GetMetadata == null");
                    return;
                }

                // Gmt is recomputed from TimeZone, with the current Gmt passed as the third
                // argument. The new value is written to the object that GetMetadata returned.
                analogClock.Gmt = TimeZoneTool.GetOffset(analogClock.TimeZone, "GMT", analogClock.Gmt);
            }
            else if (widgetItem.Type == MediaTypeEnum.DIGITAL_CLOCK.ToString())
            {
                var clockInfo = widgetItem.GetMetadata<Models.JsonModel.DigitalClockMedia.DigitalClock>();
                if (clockInfo == null)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(LogModuleType.Program, $"{widgetItem.Type} GetMetadata == null");
                    return;
                }

                // The same recomputation as for the analog clock, applied to the digital clock
                // metadata.
                clockInfo.Gmt = TimeZoneTool.GetOffset(clockInfo.TimeZone, "GMT", clockInfo.Gmt);
            }
        }
    }
}
