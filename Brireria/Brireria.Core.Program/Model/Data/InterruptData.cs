/*
 * Holds the settings of an interrupt playback for a bindable editor view: background color, play
 * and delay times, a start time, the spot type and whether the normal program is paused. Three
 * mode flags mirror SpotsType, and a pause flag mirrors NormalProgramStatus. A PropertyChanged
 * handler attached in the constructor keeps the enums in step whenever a flag's change is
 * announced. InitData either loads defaults or copies another instance, setting each enum before
 * its flags, so the handler re-derives the same enum values as the flags change.
 */
using Brireria.Base.Uitls.Models;
using System;
using System.ComponentModel;

namespace Brireria.Core.Program.Model.Data
{
    public class InterruptData : ViewModelBase
    {
        private bool isLoading = true;
        public InterruptData()
        {
            // confirmedInfos starts as an empty holder, so its fields can be read without a null
            // check on the holder; InitData neither resets nor copies it.
            confirmedInfos = new ConfirmedInfos();
            // The handler listens to this object's own notifications, so it only reacts to changes
            // that the setters announce through SetProperty.
            PropertyChanged += InterruptData_PropertyChanged;
        }

        /// <summary>
        /// Maps flag changes back onto the enums. The mode flags are checked in a fixed priority
        /// (immediate, then delay, then timing), so if several are true SpotsType follows the first
        /// one. If all three are false, SpotsType keeps its previous value.
        /// </summary>
        private void InterruptData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var listPropertyChange = e.PropertyName;
            switch (listPropertyChange)
            {
                case "IsImmediateMode":
                case "IsDelayMode":
                case "IsTimingMode":
                    // Example: a view that clears IsImmediateMode before setting IsDelayMode
                    // briefly leaves all three flags false, so SpotsType stays IMMEDIATELY until
                    // the IsDelayMode notification sets DELAYED.
                    if (IsImmediateMode)
                    {
                        SpotsType = Data.SpotsType.IMMEDIATELY;
                    }
                    else if (IsDelayMode)
                    {
                        SpotsType = Data.SpotsType.DELAYED;
                    }
                    else if (IsTimingMode)
                    {
                        SpotsType = Data.SpotsType.TIMING;
                    }
                    break;
                // Any announced change of the pause flag rewrites the status: true gives PAUSE and
                // false gives NORMAL.
                case "IsPauseNomalSolution":
                    if (IsPauseNomalSolution)
                    {
                        NormalProgramStatus = Data.NormalProgramStatus.PAUSE;
                    }
                    else
                    {
                        NormalProgramStatus = Data.NormalProgramStatus.NORMAL;
                    }
                    break;
            }
        }

        /// <summary>
        /// 初始化插播界面
        /// </summary>
        /// <param name="interruptData"></param>
        public void InitData(InterruptData interruptData = null)
        {
            isLoading = true;
            // With no source, fixed defaults are loaded, immediate mode is chosen and the normal
            // program is left running.
            if(interruptData == null)
            {
                SenceBackgroundColor = "#00000000";
                PlayTime = 600;
                DelayTime = 600;
                DateTime dateTime = DateTime.Now;
                dateTime = dateTime.AddMinutes(30);
                // StarTime is the number of seconds since midnight at the moment 30 minutes from
                // now, rounded by Convert.ToInt64, so it wraps past midnight. At 23:45 the target
                // is 00:15, which gives 900.
                StarTime = System.Convert.ToInt64(dateTime.TimeOfDay.TotalSeconds);
                IsImmediateMode = true;
                IsDelayMode = false;
                IsTimingMode = false;
                // The enum is set explicitly after the flags, which keeps it correct when a flag
                // already held its value and so raised no notification for the handler to act on.
                SpotsType = Data.SpotsType.IMMEDIATELY;
                NormalProgramStatus = Data.NormalProgramStatus.NORMAL;
            }
            else
            {
                SenceBackgroundColor = interruptData.SenceBackgroundColor;
                PlayTime = interruptData.PlayTime; ;
                DelayTime = interruptData.DelayTime;
                DateTime dateTime = DateTime.Now;
                dateTime = dateTime.AddMinutes(30);
                // The start time is not taken from the source; it is recomputed from the current
                // clock exactly as in the default branch.
                StarTime = System.Convert.ToInt64(dateTime.TimeOfDay.TotalSeconds);
                // SpotsType is copied before the flags, and the flag notifications then re-derive
                // the same value. A value outside the three known types leaves the flags as they
                // were.
                SpotsType = interruptData.SpotsType;
                if (SpotsType == Data.SpotsType.IMMEDIATELY)
                {
                    IsImmediateMode = true;
                    IsDelayMode = false;
                    IsTimingMode = false;
                }
                else if (SpotsType == Data.SpotsType.DELAYED)
                {
                    IsImmediateMode = false;
                    IsDelayMode = true;
                    IsTimingMode = false;
                }
                else if (SpotsType == Data.SpotsType.TIMING)
                {
                    IsImmediateMode = false;
                    IsDelayMode = false;
                    IsTimingMode = true;
                }
                // Same pattern for the status: the enum is copied first, then the flag is set, and
                // its notification maps back to the same status.
                NormalProgramStatus = interruptData.NormalProgramStatus;
                if (NormalProgramStatus == Data.NormalProgramStatus.PAUSE)
                {
                    IsPauseNomalSolution = true;
                }
                else
                {
                    IsPauseNomalSolution = false;
                }
            }
            isLoading = false;

        }

        #region 背景颜色
        private string _senceBackgroundColor;
        /// <summary>
        /// 背景颜色
        /// </summary>
        public string SenceBackgroundColor
        {
            get
            {
                return this._senceBackgroundColor;
            }
            set
            {
                base.SetProperty(ref _senceBackgroundColor, value);
            }
        }
        #endregion

        #region 插播时间
        private long _playTime;

        /// <summary>
        /// 播放时间
        /// </summary>
        public long PlayTime
        {
            get { return this._playTime; }
            set { base.SetProperty(ref this._playTime, value); }
        }
        #endregion

        #region 延迟时间
        private long _delayTime;

        /// <summary>
        /// 插播时间
        /// </summary>
        public long DelayTime
        {
            get { return this._delayTime; }
            set { base.SetProperty(ref this._delayTime, value); }
        }
        #endregion

        #region 时间间隔
        /// <summary>
        /// Holds the seconds-of-day value that InitData computes.
        /// </summary>
        private long _starTime;

        /// <summary>
        /// 插播时间
        /// </summary>
        public long StarTime
        {
            get { return this._starTime; }
            set { base.SetProperty(ref this._starTime, value); }
        }
        #endregion


        #region 播放类型
        private SpotsType _spotsType;

        /// <summary>
        /// 插播类型
        /// </summary>
        public SpotsType SpotsType
        {
            get { return this._spotsType; }
            set { base.SetProperty(ref this._spotsType, value); }
        }

        /// <summary>
        /// 普通方案状态
        /// </summary>

        private NormalProgramStatus _normalProgramStatus;

        /// <summary>
        /// 普通方案状态
        /// </summary>
        public NormalProgramStatus NormalProgramStatus
        {
            get { return this._normalProgramStatus; }
            set { base.SetProperty(ref this._normalProgramStatus, value); }
        }

        private bool _isPauseNomalSolution;

        /// <summary>
        /// 是否暂停普通方案
        /// </summary>
        public bool IsPauseNomalSolution
        {
            get
            {
                return _isPauseNomalSolution;
            }
            set
            {
                base.SetProperty(ref _isPauseNomalSolution, value);
            }
        }

        /// <summary>
        /// 插播类型是否为立即模式
        /// </summary>
        private bool _isImmediateMode;

        /// <summary>
        /// 插播类型是否为立即模式
        /// </summary>
        public bool IsImmediateMode
        {
            get
            {
                return _isImmediateMode;
            }
            set
            {
                base.SetProperty(ref _isImmediateMode, value);
            }
        }

        /// <summary>
        /// 插播类型是否为延时模式
        /// </summary>
        private bool _isDelayMode;

        /// <summary>
        /// 插播类型是否为延时模式
        /// </summary>
        public bool IsDelayMode
        {
            get
            {
                return _isDelayMode;
            }
            set
            {
                base.SetProperty(ref _isDelayMode, value);
            }
        }

        /// <summary>
        /// 插播类型是否为定时模式
        /// </summary>
        private bool _IsTimingMode;

        /// <summary>
        /// 插播类型是否为定时模式
        /// </summary>
        public bool IsTimingMode
        {
            get
            {
                return _IsTimingMode;
            }
            set
            {
                base.SetProperty(ref _IsTimingMode, value);
            }
        }
        #endregion

        /// <summary>
        /// This is a public field, not a property, so assigning a new holder raises no change
        /// notification.
        /// </summary>
        public ConfirmedInfos confirmedInfos;
    }
    /// <summary>
    /// Plain holder of three strings with no behavior; each one starts null.
    /// </summary>
    public class ConfirmedInfos
    {
        public string identifier;
        public string planListUrl;
        public string name;
    }
}
