/*
 * Backs the property panel of a digital clock widget by keeping its checkboxes, radio buttons and
 * lists in step with the widget's DigitalClock metadata. When a widget is selected, InitViewData
 * parses the metadata's Regular format string (tokens such as $yyyy, $E, $HH) back into flags,
 * with the change handlers detached so that loading neither rebuilds nor saves. After that,
 * ModelPropertyChanged reacts to each edited property: it rebuilds Regular through UpdateRegular,
 * GetDateRegular, GetTimeRegular and TrimRegular, pushes the result to the widget's
 * DigitalClockWidgetPreview from PreviewManager, and then calls SaveWidgetData. A custom clock
 * time is held as date plus "HH:mm:ss" text and stored as a Unix-milliseconds string.
 */
using Config;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.DigitalClockMedia;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.ViewModel.RightProperty.AnalogClock;
using Brireria.UI.Program.ViewModel.RightProperty.Common;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace Brireria.UI.Program.ViewModel.RightProperty.DigitalClock
{
    /// <summary>
    /// 数字时钟组件属性栏
    /// </summary>
    public class DigitalClockPropertBaseViewModel : WidgetPropertyBaseViewModel
    {
        #region 常量定义

        // 日期
        private const string FYEAR = "$yyyy";
        /// <summary>
        /// Each longer token begins with its shorter twin ("$yyyy" with "$yy", "$MM" with "$M",
        /// "$dd" with "$d"), so every parse and removal tests or removes the longer one first.
        /// </summary>
        private const string TYEAR = "$yy";
        private const string MONTH = "$MM";
        private const string SINGLEMONTH = "$M";
        private const string DAY = "$dd";
        private const string SINGLEDAY = "$d";
        private const string WEEK = "$E";

        // 时间
        private const string HOUR = "$HH";
        /// <summary>
        /// "$hh" is the 12-hour token and "$HH" the 24-hour one; GetTimeRegular switches between
        /// them by swapping the case of every 'h' or 'H' in the time part.
        /// </summary>
        private const string TWHOUR = "$hh";
        private const string MINUTE = "$mm";
        private const string SCEOND = "$ss";
        /// <summary>
        /// Appended, after SPACE, only in 12-hour mode when AMPMIsEnable is set; its text comes
        /// from SuffixTemplates.
        /// </summary>
        private const string AMPM = "$N";

        // 分隔符
        private const string SPACE = "&#160;";
        /// <summary>
        /// SPACE above is the non-breaking space written as an XML character reference; it joins
        /// the date, week and time parts in single-row layout and comes before $N. SLASH and ROD
        /// are the two date separators, and TrimRegular strips them as single characters.
        /// </summary>
        private const string SLASH = "/";
        private const string ROD = "-";

        // 中文后缀
        private const string ZHYEAR = "年";
        /// <summary>
        /// These suffixes take the place of separators in the Chinese date styles;
        /// UpdateSelectedDateRegular and GetDateRegular turn them back into separators or remove
        /// them.
        /// </summary>
        private const string ZHMONTH = "月";
        private const string ZHDAY = "日";

        /// <summary>
        /// ModelTime must split on ':' into exactly hour, minute and second, or
        /// GetCustomClockTimeMs returns 0.
        /// </summary>
        private const int TimePartsCount = 3;

        #endregion

        #region 字段
        /// <summary>
        /// Holds the same object as SelectWidget.Metadata after InitViewData, so every change
        /// written here changes the widget's metadata.
        /// </summary>
        private Core.Program.Models.JsonModel.DigitalClockMedia.DigitalClock? _digitalClock;

        private ObservableCollection<MemberValue> _timeZoneList;
        private MemberValue _selectedTimeZone;
        /// <summary>
        /// Keeps the Svalue of the last non-null time zone selection, because LanguageChanged
        /// replaces the list with new items and can only reselect by id.
        /// </summary>
        private string recordSelectedTimeZoneId;

        // 语言
        private ObservableCollection<MemberValue>? _languageList;
        private MemberValue? _selectedLanguage;

        // 日期数据绑定
        private bool _dateIsEnable;

        /// <summary>
        /// These flags mirror which date tokens appear in Regular; UpdateDate sets them when
        /// loading and GetDateRegular reads them when rebuilding.
        /// </summary>
        private bool _isYearChecked;
        private bool _isMonthChecked;
        private bool _isDayChecked;

        /// <summary>
        /// A radio pair: only IsTwoYearChecked changes the output, turning "$yyyy" into "$yy".
        /// </summary>
        private bool _isFourYearChecked;
        private bool _isTwoYearChecked;

        /// <summary>
        /// A radio pair that picks SLASH or ROD; UpdateDate sets it from whichever separator
        /// Regular contains.
        /// </summary>
        private bool _isSlashChecked;
        private bool _isRodYearChecked;

        private ObservableCollection<MemberValue>? _dateRegularList;
        private MemberValue? _selectedDateRegular;

        // 星期数据绑定
        private bool _weekIsEnable;

        /// <summary>
        /// Derived by GetIsShowWeekRegular and never set from the UI; it controls whether the
        /// full/abbreviated weekday choice is shown.
        /// </summary>
        private bool _isShowWeekRegular;
        private bool _isWeekfullChecked;
        private bool _isWeekAbbreviationChecked;

        // 时间数据绑定
        private bool _timeIsEnable;

        private bool _isHourChecked;
        private bool _isMinuteChecked;
        private bool _isSecondChecked;

        /// <summary>
        /// 12/24-hour radio pair; only Is24HChecked is read when rebuilding, and AMPMIsEnable
        /// matters only when it is false.
        /// </summary>
        private bool _is12HChecked;
        private bool _is24HChecked;

        private bool _AMPMIsEnable;

        private ObservableCollection<MemberValue>? _timeRegularList;
        private MemberValue? _selectedTimeRegular;

        // 布局数据绑定

        private bool _isSingleRowChecked;
        /// <summary>
        /// Single row joins the parts with SPACE and multi-line joins them with "\n"; InitLine
        /// tells them apart by looking for that newline.
        /// </summary>
        private bool _isMultiLineChecked;
        /// <summary>
        /// The model time is edited as a date plus "HH:mm:ss" text and stored in CustomClockTime as
        /// a Unix-milliseconds string.
        /// </summary>
        private bool _isModelTimeEnabled;
        private DateTime _modelDate;
        private string _modelTime;

        // 日期字体数据绑定
        private TextAttributesBaseViewModel _dateFontDataContext;

        /// <summary>
        /// Written to SelectWidget.BackgroundColor as the brush's string form when it changes.
        /// </summary>
        private SolidColorBrush _backgroundColor;
        #endregion

        #region 构造
        public DigitalClockPropertBaseViewModel()
        {
            // 选中组件前列表就要可用：InitTimeZone、InitLanguage、InitTimeRegular 从中取值
            this._timeZoneList = MemberValue.GetTimeZone();
            this._languageList = MemberValue.GetClockLanguage();
            this._timeRegularList = MemberValue.GetTimeStyle();
            // Starts with the slash variant; InitDateRegular replaces this list once a widget's
            // language and separator are known.
            this._dateRegularList = MemberValue.GetDateStyle(SLASH);

            // 每个面板的单选组名唯一，几个面板同时存在时互不影响
            var groupKey = Guid.NewGuid().ToString("N");
            this.YearRegularRadioGroupName = nameof(this.YearRegularRadioGroupName) + groupKey;
            this.SeparatorRadioGroupName = nameof(this.SeparatorRadioGroupName) + groupKey;
            this.WeekRegularRadioGroupName = nameof(this.WeekRegularRadioGroupName) + groupKey;
            this.TimeRegularRadioGroupName = nameof(this.TimeRegularRadioGroupName) + groupKey;
            this.LineRadioGroupName = nameof(this.LineRadioGroupName) + groupKey;

            // The font panel calls DateFontPropertyChangedAction on each edit;
            // IsLoadingTextPropertyInfo mutes that call while a widget is loading.
            this._dateFontDataContext = new TextAttributesBaseViewModel
            {
                PropertyChangedAction = this.DateFontPropertyChangedAction
            };

            // The handler is on a static event, so it keeps running for this instance as long as
            // the subscription stays.
            CommonAppConfig.AppLanguageChanged += this.LanguageChanged;
        }
        #endregion

        #region 回调
        /// <summary>
        /// 语言切换
        /// </summary>
        private void LanguageChanged(object? sender, LanguageType e)
        {
            // The reloaded list holds new items, so the old selection is found again by the
            // recorded id, falling back to the first entry (the list must not be empty). Setting
            // SelectedTimeZone runs ModelPropertyChanged, which updates the preview and saves.
            this.TimeZoneList = MemberValue.GetTimeZone();
            this.SelectedTimeZone = this.TimeZoneList.FirstOrDefault(x => x.Svalue == this.recordSelectedTimeZoneId) ?? this.TimeZoneList[0];
        }

        // 选中组件属性更改
        private void SelectWidgetPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Runs for every property change on the selected WidgetData; only Duration is sent to
            // the preview (10 when no widget is selected), but every change is saved.
            var preview = PreviewManager.Instance.GetWidgetPreview(this.SelectWidget?.Uuid.ToString());
            if (e.PropertyName == "Duration")
            {
                preview?.SetWidgetDuration(this.SelectWidget == null ? 10 : this.SelectWidget.Duration);
            }

            this.SaveWidgetData();
        }

        /// <summary>
        /// 选中组件更改回调
        /// </summary>
        protected override void OnSetWidgetData(WidgetData? widgetData)
        {
            // Nothing is reset when no widget is given, so the panel keeps showing the previous
            // widget's values.
            if (widgetData == null)
            {
                return;
            }

            // 避免重复订阅属性更改
            widgetData.PropertyChanged -= this.SelectWidgetPropertyChanged;
            // ModelPropertyChanged is also detached during loading, because InitViewData sets many
            // bound properties and each one would otherwise rebuild Regular and save.
            this.PropertyChanged -= this.ModelPropertyChanged;

            // Blocks DateFontPropertyChangedAction while UpdateDateInfo assigns TextPropertyInfo
            // during loading.
            this.IsLoadingTextPropertyInfo = true;

            // The widget's display name is the localized label followed by its index, for example
            // label + "3".
            this.WidgetOrderName = ResourceDictionaryManager.GetResource("PlayList_Edit_DigitalClock", null) + this.GetWidgetIndex().ToString();
            this.InitViewData();

            // Removing the handlers before adding them keeps one subscription each when the same
            // widget or panel is set again.
            widgetData.PropertyChanged += this.SelectWidgetPropertyChanged;
            this.PropertyChanged += this.ModelPropertyChanged;
            this.IsLoadingTextPropertyInfo = false;

            // Because ModelPropertyChanged was detached while loading, the stored custom time is
            // sent to the preview here instead.
            if (!this.IsJt && this.IsModelTimeEnabled && !string.IsNullOrEmpty(this.DigitalClockInfo.CustomClockTime))
            {
                if (PreviewManager.Instance.GetWidgetPreview(widgetData.Uuid.ToString()) is DigitalClockWidgetPreview previewWidget)
                {
                    previewWidget.SetCustomClockTime(this.DigitalClockInfo.CustomClockTime);
                }
            }
        }

        #endregion

        #region 模型属性变化
        /// <summary>
        /// Cases ending in break fall through to SaveWidgetData, and cases ending in return skip
        /// it. Property names with no case (for example DateRegularList or TimeZoneList) also reach
        /// the save.
        /// </summary>
        private void ModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                // With no selected widget or no digital clock preview, nothing is rebuilt or
                // saved.
                if (this.SelectWidget == null)
                {
                    return;
                }

                if (PreviewManager.Instance.GetWidgetPreview(this.SelectWidget.Uuid.ToString()) is not DigitalClockWidgetPreview previewWidget)
                {
                    return;
                }

                switch (e.PropertyName)
                {
                    case "SelectedTimeZone":
                        this.UpdateTimeZone(previewWidget);
                        break;
                    case "BackgroundColor":
                        // SolidColorBrush.ToString gives the colour as a "#AARRGGBB" string, which
                        // is stored and then sent to the preview.
                        this.SelectWidget.BackgroundColor = this.BackgroundColor.ToString();

                        previewWidget.SetBackgroundColor(this.SelectWidget.BackgroundColor);
                        break;
                    case "SelectedLanguage":
                        // The order matters. UpdateSelectedDateRegular swaps the date list for the
                        // new language; its SelectedDateRegular change runs this handler again and
                        // rebuilds Regular. Language must be set before UpdateWeekTemplates,
                        // because the weekday resource keys end with it.
                        this.UpdateSelectedDateRegular();
                        this.UpdateSuffixTemplates();
                        this.DigitalClockInfo.Language = CommonAppConfig.GetLanguageByStr(this.SelectedLanguage!.Svalue);
                        this.UpdateWeekTemplates();

                        previewWidget.SetWeekTemplates(DigitalClockInfo.WeekTemplates.ToList());
                        previewWidget.SetSuffixTemplates(DigitalClockInfo.SuffixTemplates.ToList());
                        break;
                    case "IsTwoYearChecked":
                    case "IsMinuteChecked":
                    case "IsSecondChecked":
                    case "IsFourYearChecked":
                    case "DateIsEnable":
                    case "IsDayChecked":
                    case "TimeIsEnable":
                    case "Is12HChecked":
                    case "Is24HChecked":
                    case "AMPMIsEnable":
                    case "IsYearChecked":
                    case "IsHourChecked":
                    case "IsMonthChecked":
                    case "SelectedDateRegular":
                    case "SelectedTimeRegular":
                    case "IsSingleRowChecked":
                    case "IsMultiLineChecked":
                        // Each flag in this group rebuilds the whole Regular from scratch, and the
                        // chosen date template key is stored as DateDisplayFormat so
                        // InitDateRegular can find it again.
                        this.UpdateRegular();
                        this.DigitalClockInfo.DateDisplayFormat = this.SelectedDateRegular!.Svalue;
                        previewWidget.SetDataTimeRegular(DigitalClockInfo.Regular);
                        break;

                    case "WeekIsEnable":
                        // The visibility of the week style choice depends on WeekIsEnable, so it
                        // is recomputed before Regular is rebuilt to add or drop "$E".
                        this.IsShowWeekRegular = this.GetIsShowWeekRegular();
                        this.UpdateRegular();
                        previewWidget.SetDataTimeRegular(DigitalClockInfo.Regular);
                        break;
                    case "IsWeekfullChecked":
                    case "IsWeekAbbreviationChecked":
                        this.UpdateWeekTemplates();
                        // IsFull is what UpdateWeek reads back into the two radio buttons when
                        // loading.
                        this.DigitalClockInfo.IsFull = this.IsWeekfullChecked;
                        previewWidget.SetWeekTemplates(DigitalClockInfo.WeekTemplates.ToList());
                        break;
                    case "IsModelTimeEnabled":
                    case "ModelDate":
                    case "ModelTime":
                        // Turning model time on seeds the current local date and time; each raise
                        // below runs this handler again, so UpdateModelTime also runs for
                        // ModelDate and ModelTime.
                        if (e.PropertyName == "IsModelTimeEnabled" && this.IsModelTimeEnabled)
                        {
                            this._modelDate = DateTime.Now.Date;
                            this._modelTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                            this.RaisePropertyChanged(nameof(this.ModelDate));
                            this.RaisePropertyChanged(nameof(this.ModelTime));
                        }

                        this.UpdateModelTime(previewWidget);

                        break;
                    case "IsJt":
                        // IsJt only changes the visibility of the model time section, so nothing
                        // is saved.
                        this.RaisePropertyChanged(nameof(this.IsModelTimeSectionVisible));
                        return;
                    case "IsRodYearChecked":
                    case "IsSlashChecked":
                        // Changing the separator rewrites Regular and picks the matching template;
                        // that selection change runs this handler again, which rebuilds Regular
                        // and saves.
                        this.UpdateSelectedDateRegular();
                        break;
                    // 不需要更新-忽略
                    case "IsDurationVisible":
                    case "IsDurationEnabled":
                    case "IsModelTimeSectionVisible":
                    case "SelectWidget":
                    case "SelectWidgetContainer":
                        return;
                }

                this.SaveWidgetData();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("AnalogClockPropertBaseViewModel ModelPropertyChanged", ex, "ModelPropertyChanged");
            }
        }

        /// <summary>
        /// "ZH" and "TW" get the Chinese date styles and the localized morning and afternoon
        /// suffixes.
        /// </summary>
        private static bool IsChineseClockLanguage(string languageSvalue)
        {
            return languageSvalue == "ZH" || languageSvalue == "TW";
        }

        private static bool SupportsWeekFullAbbreviationLanguage(string? languageSvalue)
        {
            // An empty language or "AR" hides the full/abbreviated weekday choice.
            return !string.IsNullOrEmpty(languageSvalue) && languageSvalue != "AR";
        }

        private bool GetIsShowWeekRegular()
        {
            // For example, week enabled with language "EN" shows the choice, while "AR" or IsJt
            // hides it.
            return this.WeekIsEnable &&
                   !this.IsJt &&
                   SupportsWeekFullAbbreviationLanguage(this.SelectedLanguage?.Svalue);
        }

        private void UpdateSelectedDateRegular()
        {
            // Maps the current template and Regular to the chosen separator. For example,
            // "$yyyy年$MM月$dd日" with slash becomes "$yyyy/$MM/$dd": 年 and 月 turn into the separator
            // and 日 is dropped.
            var selectedDateRegularKey = this.SelectedDateRegular!.Svalue;
            var sperKey = this.IsSlashChecked ? SLASH : ROD;

            var dateRegular = this.SelectedLanguage!.Svalue == "ZH" || this.SelectedLanguage.Svalue == "TW" ? MemberValue.GetZHDateStyle(sperKey) : MemberValue.GetDateStyle(sperKey);

            if (this.IsSlashChecked)
            {
                //场景-先勾选了日期并选择了正杠，再切换中文，结果显示不对
                this.DigitalClockInfo.Regular = this.DigitalClockInfo.Regular.Replace(ROD, SLASH).Replace(ZHYEAR, SLASH).Replace(ZHMONTH, SLASH).Replace(ZHDAY, "");
                //场景，数据回显
                selectedDateRegularKey = selectedDateRegularKey.Replace(ROD, SLASH).Replace(ZHYEAR, SLASH).Replace(ZHMONTH, SLASH).Replace(ZHDAY, "");
            }
            else
            {
                this.DigitalClockInfo.Regular = this.DigitalClockInfo.Regular.Replace(SLASH, ROD).Replace(ZHYEAR, ROD).Replace(ZHMONTH, ROD).Replace(ZHDAY, "");
                selectedDateRegularKey = selectedDateRegularKey.Replace(SLASH, ROD).Replace(ZHYEAR, ROD).Replace(ZHMONTH, ROD).Replace(ZHDAY, "");
            }

            // Needs an exact match of the rewritten key; if none is found, the first template of
            // the new list is used.
            var selectedDateRegular = dateRegular.FirstOrDefault(x => x.Svalue == selectedDateRegularKey);

            if (selectedDateRegular != null)
            {
                this.SelectedDateRegular = selectedDateRegular;
            }
            else
            {
                this.SelectedDateRegular = dateRegular[0];
            }

            this.DateRegularList = dateRegular;
        }

        private void UpdateTimeZone(DigitalClockWidgetPreview previewWidget)
        {
            // Gmt is taken from the text after the first '(' in the display name, with trailing
            // ')' trimmed and UTC changed to GMT. For example, "Name (UTC+08:00)" gives
            // "GMT+08:00". Without a '(' the previous Gmt stays.
            this.DigitalClockInfo.TimeZone = this.SelectedTimeZone?.Svalue;

            var timeZoneArray = this.SelectedTimeZone?.Member.Split('(');

            if (timeZoneArray is { Length: >= 2 })
            {
                var gmt = timeZoneArray[1].TrimEnd(')');
                this.DigitalClockInfo.Gmt = gmt.Replace("UTC", "GMT");
            }

            previewWidget.SetTimeZone(this.DigitalClockInfo.TimeZone);

            previewWidget.SetGMT(this.DigitalClockInfo.Gmt);
        }

        private void UpdateWeekTemplates()
        {
            this.IsShowWeekRegular = this.GetIsShowWeekRegular();
            var full = this.IsWeekfullChecked ? "Full" : "";
            // Seven entries starting with Sunday, looked up by key such as "Sunday" + "Full" +
            // Language, or "Sunday" + Language for the abbreviated form.
            this.DigitalClockInfo.WeekTemplates =
            [
                ResourceDictionaryManager.GetResource($"Sunday{full}{this.DigitalClockInfo.Language}"),
                ResourceDictionaryManager.GetResource($"Monday{full}{this.DigitalClockInfo.Language}"),
                ResourceDictionaryManager.GetResource($"Tuesday{full}{this.DigitalClockInfo.Language}"),
                ResourceDictionaryManager.GetResource($"Wednesday{full}{this.DigitalClockInfo.Language}"),
                ResourceDictionaryManager.GetResource($"Thursday{full}{this.DigitalClockInfo.Language}"),
                ResourceDictionaryManager.GetResource($"Friday{full}{this.DigitalClockInfo.Language}"),
                ResourceDictionaryManager.GetResource($"Saturday{full}{this.DigitalClockInfo.Language}")
            ];
        }

        private void UpdateSuffixTemplates()
        {
            // The preview uses these two entries for $N; Chinese languages take them from
            // resources, and all others use "AM"/"PM".
            if (IsChineseClockLanguage(this.SelectedLanguage!.Svalue))
            {
                this.DigitalClockInfo.SuffixTemplates =
                [
                    ResourceDictionaryManager.GetResource("DigitalClock_Morning"),
                    ResourceDictionaryManager.GetResource("DigitalClock_Afternoon")
                ];
            }
            else
            {
                this.DigitalClockInfo.SuffixTemplates =
                [
                    "AM",
                    "PM"
                ];
            }
        }

        /// <summary>
        /// Runs for font edits made after loading: it sends DigitalClockInfo.TextAttributes to the
        /// preview and saves. It stops early while loading or when no preview exists.
        /// </summary>
        private void DateFontPropertyChangedAction()
        {
            if (this.IsLoadingTextPropertyInfo)
            {
                return;
            }

            if (this.SelectWidget == null)
            {
                return;
            }

            if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is not DigitalClockWidgetPreview previewWidget)
            {
                return;
            }

            previewWidget.SetFontStyle(this.DigitalClockInfo.TextAttributes);

            this.SaveWidgetData();
        }
        #endregion

        #region 业务
        private void UpdateRegular()
        {
            // Parts are joined only when both sides are non-empty. For example, with the date off,
            // week on and time "$HH:$mm" in multi-line layout, the result is "$E\n$HH:$mm".
            var seKey = this.IsSingleRowChecked ? SPACE : "\n";

            var dateRegular = this.GetDateRegular(SelectedDateRegular!.Svalue);

            var weekRegular = this.WeekIsEnable ? WEEK : "";

            var timeRegular = this.SelectedTimeRegular!.Svalue;

            if (this.TimeIsEnable)
            {
                timeRegular = this.GetTimeRegular(timeRegular);
            }
            else
            {
                timeRegular = "";
            }

            // For example, date "$yyyy/$MM/$dd", week on, time "$HH:$mm" and a single row give
            // "$yyyy/$MM/$dd&#160;$E&#160;$HH:$mm".
            var result = dateRegular;

            if (result != "" && weekRegular != "")
            {
                result += seKey;
            }

            result += weekRegular;
            if (result != "" && timeRegular != "")
            {
                result += seKey;
            }

            result += timeRegular;

            this.DigitalClockInfo.Regular = result;
        }

        /// <summary>
        /// Removes unchecked parts from the selected time template. For example, "$HH:$mm:$ss" with
        /// minutes off becomes "$HH::$ss", which TrimRegular turns into "$HH:$ss". In 12-hour mode
        /// with AM/PM, "$HH:$mm" becomes "$hh:$mm&amp;#160;$N".
        /// </summary>
        private string GetTimeRegular(string timeRegular)
        {
            if (!this.IsHourChecked)
            {
                // "$HH" is removed before "$H" so that no stray "H" is left; the 12-hour "$hh" likewise.
                timeRegular = timeRegular.Replace(HOUR, "").Replace("$H", "").Replace(TWHOUR, "").Replace("$h", "");
            }
            else
            {
                if (this.Is24HChecked)
                {
                    timeRegular = timeRegular.Replace("h", "H");
                }
                else
                {
                    timeRegular = timeRegular.Replace("H", "h");
                }
            }

            if (!this.IsMinuteChecked)
            {
                timeRegular = timeRegular.Replace(MINUTE, "");
            }

            if (!this.IsSecondChecked)
            {
                timeRegular = timeRegular.Replace(SCEOND, "");
            }

            // Removing a part can leave leading, trailing or doubled colons, so trimming has to
            // happen before the AM/PM suffix is added.
            timeRegular = TrimRegular(timeRegular);

            if (this.IsHourChecked && !this.Is24HChecked)
            {
                timeRegular = this.AMPMIsEnable ? timeRegular + SPACE + AMPM : timeRegular;
            }

            return timeRegular;
        }

        /// <summary>
        /// Removes unchecked parts from the selected date template. For example, "$yyyy/$MM/$dd"
        /// with the month off becomes "$yyyy//$dd" and then "$yyyy/$dd"; with the two-digit year it
        /// becomes "$yy/$MM/$dd". Chinese suffixes go together with their tokens.
        /// </summary>
        private string GetDateRegular(string dateRegular)
        {
            // 如果日期内容被勾选，则获取日期组合，否则获取为空
            if (this.DateIsEnable)
            {
                // 年
                if (!this.IsYearChecked)
                {
                    dateRegular = dateRegular.Replace(FYEAR, "").Replace(ZHYEAR, "");
                }
                else if (this.IsTwoYearChecked)
                {
                    dateRegular = dateRegular.Replace(FYEAR, TYEAR);
                }

                // 月
                if (!this.IsMonthChecked)
                {
                    // "$MM" is removed before "$M" so that no stray "M" is left; days follow the
                    // same order.
                    dateRegular = dateRegular.Replace(MONTH, "").Replace(SINGLEMONTH, "").Replace(ZHMONTH, "");
                }

                // 日
                if (!this.IsDayChecked)
                {
                    dateRegular = dateRegular.Replace(DAY, "").Replace(SINGLEDAY, "").Replace(ZHDAY, "");
                }

                dateRegular = TrimRegular(dateRegular);
            }
            else
            {
                dateRegular = "";
            }

            return dateRegular;
        }

        /// <summary>
        /// 整理表达式
        /// </summary>
        private static string TrimRegular(string regular)
        {
            // 去掉开头分隔符
            while (regular != "" && (regular.First() is '/' or '-' or ':'))
            {
                regular = regular[1..^0];
            }

            // 去掉结尾分隔符
            while (regular != "" && (regular.EndsWith('/') || regular.EndsWith('-') || regular.EndsWith(':')))
            {
                regular = regular[..^1];
            }

            regular = regular.Replace("::", ":").Replace("//", "/").Replace("--", "-");
            regular = regular.Replace("年月", "年");
            return regular;
        }

        #endregion

        #region 数据源
        /// <summary>
        /// 模型数据
        /// </summary>
        public Core.Program.Models.JsonModel.DigitalClockMedia.DigitalClock? DigitalClockInfo
        {
            get => this._digitalClock;
            set => this.SetProperty(ref this._digitalClock, value);
        }

        /// <summary>
        /// 时区列表
        /// </summary>
        public ObservableCollection<MemberValue> TimeZoneList
        {
            get => this._timeZoneList;
            set => this.SetProperty(ref this._timeZoneList, value);
        }

        /// <summary>
        /// 当前选中的时区
        /// </summary>
        public MemberValue SelectedTimeZone
        {
            get => this._selectedTimeZone;
            set
            {
                // A null value clears the selection but keeps the recorded id, so LanguageChanged
                // can still reselect the last zone.
                this.SetProperty(ref this._selectedTimeZone, value);
                if (value != null)
                {
                    this.recordSelectedTimeZoneId = value.Svalue;
                }
            }
        }

        /// <summary>
        /// The default id is used only when the argument is left out; InitViewData always passes
        /// TimeZone, so a null there matches nothing and the first entry is chosen.
        /// </summary>
        private MemberValue InitTimeZone(string timeZoneID = "Asia/Shanghai")
        {
            return this.TimeZoneList.FirstOrDefault(x => x.Svalue == timeZoneID) ??
                   this.TimeZoneList[0];
        }

        /// <summary>
        /// 语言绑定
        /// </summary>
        public ObservableCollection<MemberValue>? LanguageList
        {
            get => this._languageList;
            set => this.SetProperty(ref this._languageList, value);
        }

        /// <summary>
        /// 选中的语言
        /// </summary>
        public MemberValue? SelectedLanguage
        {
            get => this._selectedLanguage;
            set => this.SetProperty(ref this._selectedLanguage, value);
        }

        private MemberValue InitLanguage(string languageKey)
        {
            // The Language enum's string form is matched against Svalue, and the first language is
            // used when none matches.
            return this.LanguageList!.FirstOrDefault(x => x.Svalue == languageKey) ??
                   this.LanguageList[0];
        }

        #region 日期

        /// <summary>
        /// 日期内容绑定
        /// </summary>
        public bool DateIsEnable
        {
            get => this._dateIsEnable;
            set => this.SetProperty(ref this._dateIsEnable, value);
        }

        /// <summary>
        /// 年绑定
        /// </summary>
        public bool IsYearChecked
        {
            get => this._isYearChecked;
            set => this.SetProperty(ref this._isYearChecked, value);
        }

        /// <summary>
        /// 月绑定
        /// </summary>
        public bool IsMonthChecked
        {
            get => this._isMonthChecked;
            set => this.SetProperty(ref this._isMonthChecked, value);
        }

        /// <summary>
        /// 日绑定
        /// </summary>
        public bool IsDayChecked
        {
            get => this._isDayChecked;
            set => this.SetProperty(ref this._isDayChecked, value);
        }

        /// <summary>
        /// 年表达式组
        /// </summary>
        public string YearRegularRadioGroupName { get; set; }

        /// <summary>
        /// 四位年
        /// </summary>
        public bool IsFourYearChecked
        {
            get => this._isFourYearChecked;
            set => this.SetProperty(ref this._isFourYearChecked, value);
        }

        /// <summary>
        /// 两位年
        /// </summary>
        public bool IsTwoYearChecked
        {
            get => this._isTwoYearChecked;
            set => this.SetProperty(ref this._isTwoYearChecked, value);
        }

        /// <summary>
        /// 分隔符组
        /// </summary>
        public string SeparatorRadioGroupName { get; set; }

        /// <summary>
        /// 正杠
        /// </summary>
        public bool IsSlashChecked
        {
            get => this._isSlashChecked;
            set => this.SetProperty(ref this._isSlashChecked, value);
        }

        /// <summary>
        /// 横杠
        /// </summary>
        public bool IsRodYearChecked
        {
            get => this._isRodYearChecked;
            set => this.SetProperty(ref this._isRodYearChecked, value);
        }

        /// <summary>
        /// 日期表达式列表
        /// </summary>
        public ObservableCollection<MemberValue>? DateRegularList
        {
            get => this._dateRegularList;
            set => this.SetProperty(ref this._dateRegularList, value);
        }

        /// <summary>
        /// 选中的日期表达式
        /// </summary>
        public MemberValue? SelectedDateRegular
        {
            get => this._selectedDateRegular;
            set => this.SetProperty(ref this._selectedDateRegular, value);
        }

        private MemberValue InitDateRegular(string dateRegularKey)
        {
            // Must run after UpdateDate has set the separator flags and after SelectedLanguage is
            // set. The match uses Contains, so the first entry whose key contains the stored
            // DateDisplayFormat wins; an empty format matches the first entry.
            var sperKey = this.IsSlashChecked ? SLASH : ROD;

            this.DateRegularList = IsChineseClockLanguage(this.SelectedLanguage!.Svalue) ? MemberValue.GetZHDateStyle(sperKey) : MemberValue.GetDateStyle(sperKey);

            return this.DateRegularList!.FirstOrDefault(x => x.Svalue.Contains(dateRegularKey)) ??
                   this.DateRegularList![0];
        }

        private void UpdateDate()
        {
            // Sets the date checkboxes from Regular. If neither separator appears, slash is
            // chosen; if both appear, the slash is used as the key.
            var regaulr = this.DigitalClockInfo!.Regular;

            var dateRegular = new StringBuilder();

            this.IsSlashChecked = regaulr.Contains(SLASH);
            this.IsRodYearChecked = regaulr.Contains(ROD);

            if (!this.IsSlashChecked && !this.IsRodYearChecked)
            {
                this.IsSlashChecked = true;
            }

            var key = this.IsSlashChecked ? SLASH : ROD;

            // 年
            this.GetYearkRegular(regaulr, dateRegular, key);

            // 月
            this.GetMonthRegular(regaulr, dateRegular, key);

            // 日
            this.GetDayRegular(regaulr, dateRegular);

            // The date section counts as enabled when any of year, month or day was found.
            this.DateIsEnable = this.IsYearChecked || this.IsMonthChecked || this.IsDayChecked;
        }

        private void GetYearkRegular(string regular, StringBuilder regularResult, string key)
        {
            // "$yyyy" is tested first because it also contains "$yy"; only the two-digit case
            // leaves IsTwoYearChecked set.
            if (regular.Contains(FYEAR))
            {
                this.IsYearChecked = true;
                this.IsFourYearChecked = true;
                regularResult.Append(FYEAR).Append(regular.Contains(ZHYEAR) ? ZHYEAR : key);
            }
            else if (regular.Contains(TYEAR))
            {
                this.IsYearChecked = true;
                this.IsTwoYearChecked = true;
                regularResult.Append(TYEAR).Append(key);
            }
            else
            {
                this.IsYearChecked = false;
            }
        }

        private void GetMonthRegular(string regular, StringBuilder regularResult, string key)
        {
            // "$MM" is tested before "$M", for the same reason as the year tokens.
            if (regular.Contains(MONTH))
            {
                this.IsMonthChecked = true;
                regularResult.Append(MONTH).Append(regular.Contains(ZHMONTH) ? ZHMONTH : key);
            }
            else if (regular.Contains(SINGLEMONTH))
            {
                this.IsMonthChecked = true;
                regularResult.Append(SINGLEMONTH).Append(regular.Contains(ZHMONTH) ? ZHMONTH : key);
            }
            else
            {
                this.IsMonthChecked = false;
            }
        }

        private void GetDayRegular(string regular, StringBuilder regularResult)
        {
            // "$dd" is tested before "$d", and the Chinese day suffix is kept only with the
            // two-digit day.
            if (regular.Contains(DAY))
            {
                this.IsDayChecked = true;
                regularResult.Append(DAY);
                if (regular.Contains(ZHDAY))
                {
                    regularResult.Append(ZHDAY);
                }
            }
            else if (regular.Contains(SINGLEDAY))
            {
                this.IsDayChecked = true;
                regularResult.Append(SINGLEDAY);
            }
            else
            {
                this.IsDayChecked = false;
            }
        }

        #endregion

        #region 星期

        /// <summary>
        /// 星期内容绑定
        /// </summary>
        public bool WeekIsEnable
        {
            get => this._weekIsEnable;
            set => this.SetProperty(ref this._weekIsEnable, value);
        }

        public string WeekRegularRadioGroupName { get; set; }

        public bool IsShowWeekRegular
        {
            get => this._isShowWeekRegular;
            set => this.SetProperty(ref this._isShowWeekRegular, value);
        }

        /// <summary>
        /// 全称
        /// </summary>
        public bool IsWeekfullChecked
        {
            get => this._isWeekfullChecked;
            set => this.SetProperty(ref this._isWeekfullChecked, value);
        }

        /// <summary>
        /// 缩写
        /// </summary>
        public bool IsWeekAbbreviationChecked
        {
            get => this._isWeekAbbreviationChecked;
            set => this.SetProperty(ref this._isWeekAbbreviationChecked, value);
        }

        private void UpdateWeek()
        {
            // The week section is on exactly when "$E" appears in Regular.
            if (this.DigitalClockInfo!.Regular.Contains(WEEK))
            {
                this.WeekIsEnable = true;
            }
            else
            {
                this.WeekIsEnable = false;
            }

            this.IsShowWeekRegular = this.GetIsShowWeekRegular();

            // The full and abbreviated radio buttons are set as opposites from the single IsFull
            // flag.
            this.IsWeekfullChecked = this.DigitalClockInfo.IsFull;
            this.IsWeekAbbreviationChecked = !this.DigitalClockInfo.IsFull;
        }
        #endregion


        #region 时间

        #region 属性

        /// <summary>
        /// 时间内容绑定
        /// </summary>
        public bool TimeIsEnable
        {
            get => this._timeIsEnable;
            set => this.SetProperty(ref this._timeIsEnable, value);
        }

        /// <summary>
        /// 时钟
        /// </summary>
        public bool IsHourChecked
        {
            get => this._isHourChecked;
            set => this.SetProperty(ref this._isHourChecked, value);
        }

        /// <summary>
        /// 分钟
        /// </summary>
        public bool IsMinuteChecked
        {
            get => this._isMinuteChecked;
            set => this.SetProperty(ref this._isMinuteChecked, value);
        }

        /// <summary>
        /// 秒
        /// </summary>
        public bool IsSecondChecked
        {
            get => this._isSecondChecked;
            set => this.SetProperty(ref this._isSecondChecked, value);
        }

        /// <summary>
        /// 时间表达式组
        /// </summary>
        public string TimeRegularRadioGroupName { get; set; }

        public bool Is12HChecked
        {
            get => this._is12HChecked;
            set => this.SetProperty(ref this._is12HChecked, value);
        }

        public bool Is24HChecked
        {
            get => this._is24HChecked;
            set => this.SetProperty(ref this._is24HChecked, value);
        }

        public bool AMPMIsEnable
        {
            get => this._AMPMIsEnable;
            set => this.SetProperty(ref this._AMPMIsEnable, value);
        }

        /// <summary>
        /// 时间表达式列表
        /// </summary>
        public ObservableCollection<MemberValue>? TimeRegularList
        {
            get => this._timeRegularList;
            set => this.SetProperty(ref this._timeRegularList, value);
        }

        /// <summary>
        /// 选中的时间表达式
        /// </summary>
        public MemberValue? SelectedTimeRegular
        {
            get => this._selectedTimeRegular;
            set => this.SetProperty(ref this._selectedTimeRegular, value);
        }

        private MemberValue InitTimeRegular(string dateRegularKey)
        {
            // The key comes from UpdateTime, and the first template containing it is selected, or
            // the first template if none does.
            return this.TimeRegularList!.FirstOrDefault(x => x.Svalue.Contains(dateRegularKey)) ??
                   this.TimeRegularList[0];
        }

        #endregion

        /// <summary>
        /// Sets the time checkboxes from Regular and returns the found tokens joined by ':' as a
        /// lookup key. For example, Regular containing "$HH:$mm:$ss" returns "$HH:$mm:$ss" with the
        /// 24-hour flag set. "$HH" is tested before "$hh", and $N is read only in 12-hour mode.
        /// </summary>
        private string UpdateTime()
        {
            var regular = this.DigitalClockInfo!.Regular;

            var timeRegular = new StringBuilder();

            var key = ":";

            if (regular.Contains(HOUR))
            {
                this.IsHourChecked = true;
                this.Is24HChecked = true;
                timeRegular.Append(HOUR).Append(key);
            }
            else if (regular.Contains(TWHOUR))
            {
                this.IsHourChecked = true;
                this.Is12HChecked = true;
                timeRegular.Append(TWHOUR).Append(key);
                this.AMPMIsEnable = regular.Contains(AMPM);
            }
            else
            {
                this.IsHourChecked = false;
            }

            if (regular.Contains(MINUTE))
            {
                this.IsMinuteChecked = true;
                timeRegular.Append(MINUTE).Append(key);
            }
            else
            {
                this.IsMinuteChecked = false;
            }

            if (regular.Contains(SCEOND))
            {
                this.IsSecondChecked = true;
                timeRegular.Append(SCEOND);
            }
            else
            {
                this.IsSecondChecked = false;
            }

            // The time section counts as enabled when any of hour, minute or second was found.
            this.TimeIsEnable = this.IsHourChecked || this.IsMinuteChecked || this.IsSecondChecked;

            return timeRegular.ToString();
        }
        #endregion


        #region 布局

        /// <summary>
        /// 布局类型组
        /// </summary>
        public string LineRadioGroupName { get; set; }

        /// <summary>
        /// 单行
        /// </summary>
        public bool IsSingleRowChecked
        {
            get => this._isSingleRowChecked;
            set => this.SetProperty(ref this._isSingleRowChecked, value);
        }

        /// <summary>
        /// 多行
        /// </summary>
        public bool IsMultiLineChecked
        {
            get => this._isMultiLineChecked;
            set => this.SetProperty(ref this._isMultiLineChecked, value);
        }

        private void InitLine()
        {
            var regular = this.DigitalClockInfo!.Regular;

            // UpdateRegular joins the parts with "\n" only in multi-line layout, so any newline
            // means multi-line.
            this.IsSingleRowChecked = !regular.Contains('\n');
            this.IsMultiLineChecked = !this.IsSingleRowChecked;
        }

        /// <summary>
        /// 模型时间开关
        /// </summary>
        public bool IsModelTimeEnabled
        {
            get => this._isModelTimeEnabled;
            set => this.SetProperty(ref this._isModelTimeEnabled, value);
        }

        /// <summary>
        /// 模型日期
        /// </summary>
        public DateTime ModelDate
        {
            get => this._modelDate;
            set => this.SetProperty(ref this._modelDate, value);
        }

        /// <summary>
        /// 模型时间
        /// </summary>
        public string ModelTime
        {
            get => this._modelTime;
            set => this.SetProperty(ref this._modelTime, value);
        }

        /// <summary>
        /// 模型时间设置区仅提权限显示
        /// </summary>
        public bool IsModelTimeSectionVisible
            => CommonAppConfig.IsHighLevelLogin && !this.IsJt;

        /// <summary>
        /// 刷新模型时间设置区显示
        /// </summary>
        public void OnHighLevelLoginChanged(bool isHighLevelLogin)
        {
            // The argument is not read; visibility is always taken again from
            // CommonAppConfig.IsHighLevelLogin and IsJt.
            this.RaisePropertyChanged(nameof(this.IsModelTimeSectionVisible));
        }

        /// <summary>
        /// Returns 0 for blank text, a part count other than three, non-numeric parts, or
        /// components that DateTime rejects (such as "25:00:00", which is caught); UpdateModelTime
        /// treats 0 as unusable and uses the current time.
        /// </summary>
        private static long GetCustomClockTimeMs(DateTime date, string time)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(time))
                {
                    return 0;
                }

                var timeParts = time.Split(':');

                if (timeParts.Length != TimePartsCount ||
                    !int.TryParse(timeParts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) ||
                    !int.TryParse(timeParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute) ||
                    !int.TryParse(timeParts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var second))
                {
                    return 0;
                }

                // The date and time are read as local time, so the stored milliseconds depend on
                // the machine's offset; InitModelTimeViewData converts them back with
                // LocalDateTime.
                var localDateTime = new DateTime(date.Year,
                                                 date.Month,
                                                 date.Day,
                                                 hour,
                                                 minute,
                                                 second,
                                                 DateTimeKind.Local);

                return new DateTimeOffset(localDateTime).ToUnixTimeMilliseconds();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("DigitalClockPropertBaseViewModel GetCustomClockTimeMs", ex, "GetCustomClockTimeMs");
                return 0;
            }
        }

        private void InitModelTimeViewData()
        {
            // Backing fields are written directly and change notices raised afterwards;
            // ModelPropertyChanged is detached during loading, so none of this saves or updates
            // the preview.
            this._isModelTimeEnabled = false;
            this._modelDate = DateTime.Now.Date;
            this._modelTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

            // Model time is on only when CustomClockTime parses as Unix milliseconds; text that
            // does not parse is logged and left off.
            if (!string.IsNullOrWhiteSpace(this.DigitalClockInfo!.CustomClockTime) &&
                long.TryParse(this.DigitalClockInfo.CustomClockTime, NumberStyles.Integer, CultureInfo.InvariantCulture, out var clockTimeMs))
            {
                var local = DateTimeOffset.FromUnixTimeMilliseconds(clockTimeMs).LocalDateTime;
                this._isModelTimeEnabled = true;
                this._modelDate = local.Date;
                this._modelTime = local.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (!string.IsNullOrWhiteSpace(this.DigitalClockInfo.CustomClockTime))
            {
                NLogHelper.LogWarn(LogModuleType.Common, $"DigitalClockPropertBaseViewModel CustomClockTime parse failed: {this.DigitalClockInfo.CustomClockTime}", "InitModelTimeViewData");
            }

            this.RaisePropertyChanged(nameof(this.IsModelTimeEnabled));
            this.RaisePropertyChanged(nameof(this.ModelDate));
            this.RaisePropertyChanged(nameof(this.ModelTime));
            this.RaisePropertyChanged(nameof(this.IsModelTimeSectionVisible));
        }

        private void UpdateModelTime(DigitalClockWidgetPreview previewWidget)
        {
            // With IsJt set, CustomClockTime is left unchanged.
            if (this.IsJt)
            {
                return;
            }

            if (!this.IsModelTimeEnabled)
            {
                // An empty string is what turns the custom time off, both in storage and in the
                // preview.
                this.DigitalClockInfo!.CustomClockTime = "";
            }
            else
            {
                var timestampMs = GetCustomClockTimeMs(this.ModelDate, this.ModelTime);
                if (timestampMs <= 0)
                {
                    timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }

                this.DigitalClockInfo!.CustomClockTime = timestampMs.ToString(CultureInfo.InvariantCulture);
            }

            previewWidget.SetCustomClockTime(this.DigitalClockInfo!.CustomClockTime ?? "");
        }
        #endregion

        #region 日期字体样式

        /// <summary>
        /// 字体样式
        /// </summary>
        public TextAttributesBaseViewModel DateFontDataContext
        {
            get => this._dateFontDataContext;
            set => this.SetProperty(ref this._dateFontDataContext, value);
        }

        private void UpdateDateInfo()
        {
            // The font panel then shows and edits the widget's TextAttributes;
            // DateFontPropertyChangedAction sends them to the preview.
            this.DateFontDataContext.TextPropertyInfo = this.DigitalClockInfo!.TextAttributes;
        }

        #endregion

        #region 背景色

        /// <summary>
        /// 背景颜色
        /// </summary>
        public SolidColorBrush BackgroundColor
        {
            get => this._backgroundColor;
            set => this.SetProperty(ref this._backgroundColor, value);
        }

        #endregion

        #region 父类业务

        /// <summary>
        /// True only during OnSetWidgetData's load, where it mutes font change callbacks.
        /// </summary>
        private bool IsLoadingTextPropertyInfo { get; set; }

        /// <summary>
        /// 初始化展示数据
        /// </summary>
        private void InitViewData()
        {
            // The steps run in order. Language must be set before UpdateDate and InitDateRegular
            // choose the date list. UpdateWeek sets WeekIsEnable, which UpdateWeekTemplates reads.
            // UpdateTime supplies the key for InitTimeRegular.
            if (this.SelectWidget == null || this.SelectWidget.Metadata == null)
            {
                return;
            }

            if (this.SelectWidget.Metadata is Core.Program.Models.JsonModel.DigitalClockMedia.DigitalClock digitalClockInfoJson)
            {
                this.DigitalClockInfo = digitalClockInfoJson;
            }
            else
            {
                // Metadata of another type is converted and stored back, so the next selection
                // takes the first branch. If the conversion gives null, DigitalClockInfo keeps its
                // previous value.
                var cast = this.SelectWidget.GetMetadata<Core.Program.Models.JsonModel.DigitalClockMedia.DigitalClock>();
                if (cast != null)
                {
                    this.DigitalClockInfo = cast;
                    this.SelectWidget.Metadata = cast;
                }
            }

            this.SelectedTimeZone = this.InitTimeZone(this.DigitalClockInfo!.TimeZone);
            this.SelectedLanguage = this.InitLanguage(this.DigitalClockInfo.Language.ToString());

            this.UpdateDate();
            this.SelectedDateRegular = this.InitDateRegular(this.DigitalClockInfo.DateDisplayFormat);

            this.UpdateWeek();
            this.UpdateWeekTemplates();

            this.SelectedTimeRegular = this.InitTimeRegular(this.UpdateTime());

            this.InitLine();
            this.UpdateDateInfo();
            this.InitModelTimeViewData();
            // The brush changes only when the widget's colour string converts; otherwise the
            // previous brush stays.
            if (AnalogClockPropertBaseViewModel.ConvertStringToSolidColorBrush(this.SelectWidget.BackgroundColor, out var temp))
            {
                this.BackgroundColor = temp;
            }
        }
        #endregion

        #endregion
    }
}
