/*
 * Turns an edited program or a schedule into a publish Planlist: JSON text for the play solution,
 * solution relation, playlists, schedule constraints and audio lists, plus the files to upload and
 * the page thumbnails. Each ToJson overload may add AI-watermark overlay windows, lets
 * Convert_SceneItems fold repeat counts into durations and gather files into shared ref lists,
 * builds constraints, solution and relation, converts playlists on JSON copies, and serializes
 * every part in ConvertPlanlist. The relations point at ids and file names that the other
 * converters assign, so the call order matters. PointToPointConverter swaps text widgets for
 * cached rendered images when program and device sizes match.
 */
using Brireria.Base.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Manager.Publish;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.DataBase;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Core.Program.Watermark;
using Config;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using static Brireria.Core.Program.Helper.CustomFontManager;

namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 协议转换基类
    /// </summary>
    public abstract class BaseConvertProtocol
    {
        private const int DefaultFoldCount = 1;
        /// <summary>
        /// Resolved once per process to the Windows fonts folder. CollectGrabTextFontFiles drops
        /// any font path under it, so only non-system fonts go with a grab-text batch. If the
        /// lookup yields an empty string, no path is filtered.
        /// </summary>
        private static readonly string SystemFontsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        /// <summary>
        /// Renders the grab-text batches in PointToPointConverter. A constructor sets it once, and
        /// it is never null because the injecting constructor rejects null.
        /// </summary>
        private readonly PointToPointImageGenerator _pointToPointImageGenerator;

        /// <summary>
        /// Parameterless entry for derived protocol classes. It delegates to the injecting
        /// constructor with the default generator.
        /// </summary>
        protected BaseConvertProtocol()
            : this(PointToPointImageGenerator.CreateDefault())
        {
        }

        /// <summary>
        /// Lets code in the same assembly supply a different image generator. Passing null throws
        /// ArgumentNullException before any field is set.
        /// </summary>
        internal BaseConvertProtocol(PointToPointImageGenerator pointToPointImageGenerator)
        {
            _pointToPointImageGenerator = pointToPointImageGenerator ?? throw new ArgumentNullException(nameof(pointToPointImageGenerator));
        }
        #region 编辑转发布json 
        #region public 方法
        /// <summary>
        /// 播放模式，转发布Json
        /// </summary>
        /// <returns></returns>
        public virtual Planlist ToJson(PlayListData PlayListModel, DeviceModel deviceModel, ref List<DesUnit> mediaList, InterruptData insetData = null, List<brireria.Core.Device.Model.Publish.FileInfo> pageThumbnailList = null, bool isExport = false, bool isLower = false, bool isUDiskPlay = false, bool isPreview = false)
        {
            // Every path inside the try returns, so the code after the catch runs only when
            // conversion threw. The caller then gets null, the same result as for a missing
            // device.
            try
            {
                // A null device returns before the model is touched, except for an export, which
                // like a schedule's converts without a device. A missing thumbnail list is
                // replaced by a local one, so additions to it do not reach the caller.
                if (deviceModel == null && !isExport) return null;
                if (pageThumbnailList == null) { pageThumbnailList = new List<brireria.Core.Device.Model.Publish.FileInfo>(); }
                List<AudioListData> audioDataList = new List<AudioListData>();
                // The single playlist is numbered 0, so ConvertPlanlist names it playlist0.json,
                // the file that the default relation from ConvertPlaySolutionRelation points at.
                // The assignment changes the caller's model, not a copy.
                PlayListModel.Id = 0;

                bool isWatermarkInjected = false;
                // Export and preview never get overlay windows. The flag set here later decides
                // whether the protocol-level watermark is forced off.
                if (!isExport && !isPreview)
                {
                    // The overlay goes into the caller's model before Convert_SceneItems runs. Its
                    // picture carries OriginalDataSource and DataSource, so
                    // Convert_WidgetContainers lists it in mediaList, and ConvertPlaylist later
                    // converts it like any other container.
                    isWatermarkInjected = InjectAiWatermarkOverlay(PlayListModel, deviceModel, ref mediaList);
                }

                // ToList copies only the collection; the SceneData objects are shared. The
                // duration folding, container renumbering, audio group names and thumbnail names
                // written by Convert_SceneItems are therefore already on the model when
                // ConvertPlaylist copies it.
                Convert_SceneItems(PlayListModel.SceneItems.ToList(), ref mediaList, ref audioDataList, PlayListModel.Uuid, pageThumbnailList, isLower, isExport);//场景转换

                // With no schedule, the constraint is the default whole-time window, or the
                // interrupt window when insetData is given.
                ScheduleConstraints Constraints = ConvertConstraints(null, insetData);//出播时间段转换
                // Returns a converted deep copy. For an export that is not a U-disk play, no
                // long-screen fold is attempted, which is what lets an export run without a
                // device.
                PlayListData Playlist = ConvertPlaylist(PlayListModel, deviceModel, isExport, isUDiskPlay, isPreview);//播放单转换
                PlaysolutionData Playsolution = ConvertPlaySolution(null, insetData);//转播方案转换
                PlaySolutionRelation playRelation = ConvertPlaySolutionRelation(null, null, insetData);//转playlist和constraint关系
                // ConvertPlanlist takes lists because the schedule overload passes several
                // playlists, so play mode wraps each single part in a one-element list.
                List<PlaySolutionRelation> PlayRelations = new List<PlaySolutionRelation>() { playRelation };
                List<PlaysolutionData> PlaySolutions = new List<PlaysolutionData>() { Playsolution };
                List<PlayListData> Playlists = new List<PlayListData>() { Playlist };
                List<ScheduleConstraints> ScheduleConstraints = new List<ScheduleConstraints>() { Constraints };

                // mediaList is passed by reference and stored as the plan's Resources. The files
                // that scene conversion added to it become the plan's upload list.
                Planlist planlist = ConvertPlanlist(PlayRelations, PlaySolutions, Playlists, ScheduleConstraints, audioDataList, mediaList, PlayListModel.Name, pageThumbnailList);
                // Writes AiWaterMark only when the global switch is on and the device is not a JT
                // device. Otherwise the property stays null and the check below does nothing.
                SetAiWaterMarkConfig(planlist, deviceModel, isExport, isPreview);
                // When an overlay window already carries the watermark, the protocol watermark is
                // forced off, so the device is not asked to draw a second one.
                if (isWatermarkInjected && planlist?.AiWaterMark != null)
                {
                    planlist.AiWaterMark.Visible = false;
                }
                return planlist;
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including file hashing and serialization, are logged
                // with their details and swallowed.
                NLogHelper.LogError("BaseConvertProtocol.ToJson catch", ex);
            }
            // Reached only after an exception, because every path inside the try returns.
            NLogHelper.LogError("BaseConvertProtocol.ToJson error");
            return null;
        }

        /// <summary>
        /// 排期模式，转发布Json
        /// </summary>
        /// <returns></returns>
        public virtual Planlist ToJson(ScheduleData scheduleModel, DeviceModel deviceModel, List<PlayListData> playListDataLists, ref List<DesUnit> mediaList, InterruptData insetData = null, List<brireria.Core.Device.Model.Publish.FileInfo> pageThumbnailList = null, bool isPlay = true)
        {
            try
            {
                // There is nothing to publish without a schedule and at least one playlist. A null
                // device is allowed; it disables overlays and long-screen folding, because both
                // checks return false for a null device.
                if (scheduleModel == null || playListDataLists == null || playListDataLists.Count == 0) return null;
                List<AudioListData> audioDataList = new List<AudioListData>();
                if (pageThumbnailList == null) { pageThumbnailList = new List<brireria.Core.Device.Model.Publish.FileInfo>(); }
                bool isWatermarkInjected = false;
                // Overlays are injected into all playlists before any scene is converted. The |=
                // keeps the flag set once any playlist has received an overlay.
                foreach (var playItem in playListDataLists)
                {
                    isWatermarkInjected |= InjectAiWatermarkOverlay(playItem, deviceModel, ref mediaList);
                }
                // All playlists feed the same mediaList, audio list and thumbnail list, so files
                // and thumbnails of every program in the schedule end up in one plan.
                foreach (var playItem in playListDataLists)
                {
                    Convert_SceneItems(playItem.SceneItems.ToList(), ref mediaList, ref audioDataList, playItem.Uuid, pageThumbnailList);//场景转换
                }
                // Must run before ConvertPlaySolutionRelation. It sorts the relation entries by
                // priority and writes onto them the ConstraintId that each relation later refers
                // to.
                ScheduleConstraints Constraints = ConvertConstraints(scheduleModel, insetData, isPlay);//出播时间段转换
                // Numbers the source playlists 0, 1, 2… in list order and returns converted copies
                // that carry those ids. The relation builder matches the copies back to schedule
                // entries by Uuid.
                List<PlayListData> Playlist = ConvertPlaylist(playListDataLists,deviceModel);//播放单转换
                PlaysolutionData Playsolution = ConvertPlaySolution(null, insetData);//转播方案转换
                // Builds one Relation per schedule entry. Each one links the entry's ConstraintId
                // to the playlist copies whose Uuid equals the entry's PlaylistUuid.
                PlaySolutionRelation playRelation = ConvertPlaySolutionRelation(scheduleModel, Playlist, insetData);//转playlist和constraint关系
                List<PlaySolutionRelation> PlayRelations = new List<PlaySolutionRelation>() { playRelation };
                List<PlaysolutionData> PlaySolutions = new List<PlaysolutionData>() { Playsolution };
                List<PlayListData> Playlists = Playlist;
                List<ScheduleConstraints> ScheduleConstraints = new List<ScheduleConstraints>() { Constraints };

                Planlist planlist = ConvertPlanlist(PlayRelations, PlaySolutions, Playlists, ScheduleConstraints, audioDataList, mediaList, scheduleModel.Name, pageThumbnailList);
                // Schedules are never treated as export or preview here, so Visible depends only
                // on whether the device reports protocol watermark support.
                SetAiWaterMarkConfig(planlist, deviceModel, false, false);
                if (isWatermarkInjected && planlist?.AiWaterMark != null)
                {
                    planlist.AiWaterMark.Visible = false;
                }
                return planlist;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("BaseConvertProtocol.ToJson ScheduleData catch", ex);
            }
            // Returns null both for missing input and for a caught exception.
            return null;
        }

        /// <summary>
        /// 发布Json转编辑Data
        /// </summary>
        /// <returns></returns>
        public virtual void ToObj(string Json)
        {
            // The base version only writes a log line. It parses nothing and changes no state;
            // derived protocols can override it.
            NLogHelper.LogInfo("BaseConvertProtocol ToObj");
        }

        #endregion public 方法

        #region 播放模式相关转换
        /// <summary>
        /// 转换播放方案
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public PlaysolutionData ConvertPlaySolution(PlaysolutionData model = null, InterruptData insetData=null)
        {
            // One full-screen layout, shared by whichever item ends up in the solution.
            Layout layout = new Layout();
            layout.Setxyzwh("0%", "0%", "100%", "100%");

            // Any model passed in is replaced by a fresh one, so the parameter has no effect on
            // the result. The name play_solution makes ConvertPlanlist write play_solution.json,
            // the same PlaySolutionSource that ConvertPlaySolutionRelation writes.
            model = new PlaysolutionData
            {
                Version = "1.0.0",
                Source = new Source
                {
                    platform = 2,
                    type = 1
                },
                Name = "play_solution",
                Uuid = Guid.NewGuid(),
                Target = new int[] { -1 },
                PickType = "DEFAULT",
                ItemCount = 1,
                Items = new List<DesPlaySolution> {
                    new DesPlaySolution{
                        // Id 1 matches the TaskId 1 that the relation uses when there is no
                        // interrupt.
                        Id = 1,
                        Name = "local_net_program_task",
                        ZOrder = 1,
                        Layout = layout,
                    }
                }
            };

            //插播处理：转换背景色
            if (insetData != null)
            {
                // For an interrupt, the single item is replaced by one whose Id equals the
                // interrupt TaskId chosen in ConvertPlaySolutionRelation, so the two literals must
                // stay equal. The interrupt's scene background color becomes this item's
                // background.
                model.Items.Clear();
                model.Items = new List<DesPlaySolution>
                    {
                        new DesPlaySolution
                        {
                            Id = 88888888,
                            Name = "new1",
                            ZOrder = 888,
                            Layout = layout,
                            BackgroundColor = insetData.SenceBackgroundColor//颜色是DesPlaySolution的背景
                        }
                    };
            }



            return model;
        }
        /// <summary>
        /// 转playlist和constraint关系
        /// </summary>
        /// <param name="scheduleData"></param>
        /// <param name="playListDataList"></param>
        /// <returns></returns>
        public PlaySolutionRelation ConvertPlaySolutionRelation(ScheduleData scheduleData = null, List<PlayListData> playListDataList = null, InterruptData insetData = null)
        {
            PlaySolutionRelation model = null;
            // TaskId must equal the Id of the play-solution item that ConvertPlaySolution builds:
            // 1 normally and 88888888 for an interrupt.
            int taskId = 1;
            if (insetData != null)
            {
                taskId = 88888888;//插播的编号
            }

            // Without a schedule, the relation is fixed to task, constraint 0 and playlist 0.
            // These names match what play mode produces: ConvertConstraints names the constraint
            // file schedule_constraint, and ConvertPlanlist writes playlist{Id}.json with Id 0.
            if (scheduleData == null)
            {
                model = new PlaySolutionRelation
                {
                    Id = 0,
                    Name = "playSolutionRelation",
                    PlaySolutionSource = "play_solution.json",
                    Relations = new Relation[]
                    {
                        new Relation
                        {
                            TaskId = taskId,//出播任务编号
                            ScheduleConstraints = new ConstraintsRelation[]
                            {
                                new ConstraintsRelation
                                {
                                    ConstraintId = 0,//出播时间段id
                                    ConstraintSource = "schedule_constraint.json",//出播时间段文件名
                                    PlaylistRelations = new List<PlaylistRelation>()
                                    {
                                        new PlaylistRelation
                                        {
                                            PlaylistId = 0,//playil id（这里只有一个）
                                            PlaylistSource = "playlist0.json"//playil文件名
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
            }
            else
            {
                PlaySolutionRelation playSolutionRelation = new PlaySolutionRelation()
                {
                    Id = 1,
                    Name = "playSolutionRelation",
                    PlaySolutionSource = "play_solution.json",
                };

                // A null RelationList leaves Relations null. Each entry becomes its own Relation
                // with TaskId 1. The playlist filter keeps every copy whose Uuid equals the
                // entry's PlaylistUuid, so an entry without a matching playlist gets an empty
                // PlaylistRelations list. playListDataList must not be null on this path.
                playSolutionRelation.Relations = scheduleData.RelationList?.Select((s) =>
                {
                    // The file names written here match the schedule branch of ConvertConstraints
                    // (schedule_constraint0) and the playlist{Id}.json names from ConvertPlanlist,
                    // so both sides must change together.
                    Relation relation = new Relation
                    {
                        TaskId = 1,//出播任务编号
                        PlaySolutionSource = "play_solution.json",
                        ScheduleConstraints = new ConstraintsRelation[]
                                 {
                            new ConstraintsRelation
                            {
                                 // Reads the id that ConvertConstraints wrote onto this same
                                 // relation object. If ConvertConstraints has not run first, it
                                 // reads whatever value the model already held.
                                 ConstraintId = s.ConstraintId,//出播时间段id
                                 ConstraintSource = "schedule_constraint0.json",//出播时间段文件名
                                 PlaylistRelations = playListDataList.Where((playlist) => playlist.Uuid == s.PlaylistUuid).Select((playlist) => new PlaylistRelation
                                 {
                                     PlaylistId = playlist.Id,//playil id（这里只有一个）
                                     PlaylistSource = $"playlist{playlist.Id}.json"//playil文件名
                                 }).ToList()
                            }
                                 }
                    };
                    return relation;
                }).ToArray();
                model = playSolutionRelation;
            }

            return model;
        }
        /// <summary>
        /// 转换约束条件
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public ScheduleConstraints ConvertConstraints(ScheduleData model = null, InterruptData insetData = null, bool isPlay = true)
        {
            ScheduleConstraints scheduleConstraints = null;

            // Play mode and interrupts use one constraint that runs every day across the fixed
            // whole-time range; the last field of the cron lists all seven weekdays.
            if (model == null)
            {
                scheduleConstraints = new ScheduleConstraints
                {
                    Id = 0,
                    Name = "schedule_constraint",
                    Constraints = new List<Constraints>
                {
                    new Constraints
                    {
                        Id = 0,
                        Priority = 1000,
                        Name = "schedule_item",
                        StartTime = "1970-01-01T00:00:00Z+08:00",
                        EndTime = "4012-01-01T23:59:59Z+08:00",
                        Cron = new List<string>
                    {
                        "0 0 0 ? * 1,2,3,4,5,6,7"
                    }
                    }
                }
                };

                //插播处理：时间段变更
                if (insetData != null)
                {
                    // The list is emptied first and then refilled for each SpotsType. An unknown
                    // type falls to default and leaves no constraints at all.
                    scheduleConstraints.Constraints.Clear();
                    DateTime startTime = DateTime.MinValue;
                    DateTime endTime = DateTime.MinValue;
                    // The cast keeps whole seconds and drops any fraction. Only the TIMING branch
                    // uses the resulting span.
                    TimeSpan playDuration = new TimeSpan(0, 0, (int)insetData.PlayTime);//节目播放时长
                    
                    // 记录播放时长信息用于调试
                    NLogHelper.LogDebug(LogModuleType.UI, $"插播节目处理，播放时长: {insetData.PlayTime}秒（{playDuration.TotalMilliseconds}毫秒），类型: {insetData.SpotsType}", "ConvertConstraints");

                    switch (insetData.SpotsType)
                    {
                        // Immediate interrupts, like delayed ones, get the same whole-time window
                        // as ordinary play. Nothing in this method tells their timing apart.
                        case SpotsType.IMMEDIATELY:
                            {
                                //立即插播
                                scheduleConstraints.Constraints = new List<Constraints>
                                {
                                    new Constraints
                                    {
                                        Id = 0,
                                        Priority = 1000,
                                        Name = "schedule_item",
                                        StartTime = "1970-01-01T00:00:00Z+08:00",
                                        EndTime = "4012-01-01T23:59:59Z+08:00",
                                        Cron = new List<string>
                                        {
                                       "0 0 0 ? * 1,2,3,4,5,6,7"
                                    }
                                    }
                                };
                                
                                NLogHelper.LogDebug(LogModuleType.UI, $"立即插播设置完成，节目播放时长: {insetData.PlayTime}秒", "ConvertConstraints");
                                break;
                            }
                        case SpotsType.TIMING:
                            //定时插播
                            TimeSpan nowtTime = new TimeSpan(0, 0, (int)insetData.StarTime);
                            // StarTime is seconds after midnight, placed on today's date: 34200
                            // gives 09:30:00. Values of 86400 or more wrap, because only Hours,
                            // Minutes and Seconds are used: 90000 gives 01:00:00 today.
                            startTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, nowtTime.Hours, nowtTime.Minutes, nowtTime.Seconds);
                            // The end is the start plus PlayTime: a 09:30:00 start with PlayTime
                            // 90 ends at 09:31:30. A window that crosses midnight gets the next
                            // day's date from ConvertDateTimeToTPlayer.
                            endTime = startTime + playDuration; // 使用节目播放时长计算结束时间
                            
                            NLogHelper.LogDebug(LogModuleType.UI, $"定时插播设置，开始时间: {startTime:HH:mm:ss}，节目播放时长: {insetData.PlayTime}秒，结束时间: {endTime:HH:mm:ss}", "ConvertConstraints");
                            
                            scheduleConstraints.Constraints = new List<Constraints>
                        {
                            new Constraints
                            {
                                Id = 0,
                                Priority = 1000,
                                Name = "schedule_item",
                                StartTime = ConvertDateTimeToTPlayer(startTime),
                                EndTime = ConvertDateTimeToTPlayer(endTime),
                                Cron = new List<string>
                            {
                                 "0 0 0 ? * 1,2,3,4,5,6,7"
                            }
                            }
                        };
                            break;
                        case SpotsType.DELAYED:
                            //延时插播
                            scheduleConstraints.Constraints = new List<Constraints>
                        {
                            new Constraints
                            {
                                Id = 0,
                                Priority = 1000,
                                Name = "schedule_item",
                                StartTime = "1970-01-01T00:00:00Z+08:00",
                                EndTime = "4012-01-01T23:59:59Z+08:00",
                                Cron = new List<string>
                            {
                                 "0 0 0 ? * 1,2,3,4,5,6,7"
                            }
                            }
                        };
                            break;
                        default:
                            break;
                    }

                }
            }
            else
            {
                // In schedule mode, entries are sorted by ConstraintPriority, highest first, and
                // numbered from 1 in that order. List.Sort is not stable, so entries with equal
                // priority may come out in either order.
                int index = 1;
                List<Schedule2Playlist> sortedRelations = model.RelationList.ToList();
                sortedRelations.Sort((x, y) => y.ConstraintPriority.CompareTo(x.ConstraintPriority));
                List<Constraints> Constraintss = sortedRelations.Select(x =>
                {
                    // Writes the new id back onto the relation entry itself, where
                    // ConvertPlaySolutionRelation reads it later. ToList forces the Select at
                    // once, so each entry gets its id exactly once. Example: priorities 5, 9, 1
                    // sort to 9, 5, 1 and get ids 1, 2, 3.
                    x.ConstraintId = index++;

                    // With isPlay, the priority sent is the sequential id, so the highest original
                    // priority becomes 1; otherwise the original priority is kept. isAllDay is
                    // true or null, never false, so an unchecked entry loses the field when nulls
                    // are ignored during serialization.
                    var constraintItem = new Constraints
                    {
                        Id = x.ConstraintId,
                        Name = x.ConstraintName,
                        StartTime = x.ConstraintStartTime,
                        EndTime = x.ConstraintEndTime,
                        Priority = isPlay ? x.ConstraintId : x.ConstraintPriority,
                        Cron = new List<string>() { x.ConstraintCron },
                        isAllDay = x.ConstraintIsCheckAllDay ? true : null
                    };
                    return constraintItem;
                }).ToList();

                // The Id comes from the schedule, while the name is fixed to match the
                // ConstraintSource used in the schedule relation.
                scheduleConstraints = new ScheduleConstraints
                {
                    Id = model.Id,
                    Name = "schedule_constraint0",
                    Constraints = Constraintss
                };
            }

            return scheduleConstraints;
        }
        /// <summary>
        /// 转换播放单
        /// </summary>
        /// <param name="playListDataList"></param>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        public List<PlayListData> ConvertPlaylist(List<PlayListData> playListDataList, DeviceModel deviceModel)
        {
            var playListSourcesList = new List<PlayListData>();
            int i = 0;
            // Ids are written onto the source items, from 0 upward in list order, before each
            // conversion. The copies, and the playlist{Id}.json names from ConvertPlanlist,
            // therefore follow the list order.
            foreach (var item in playListDataList)
            {
                item.Id = i++;
                PlayListData playListData = ConvertPlaylist(item, deviceModel);
                if (playListData == null)
                {
                    NLogHelper.LogError(LogModuleType.UI, "ScheduleData ConvertPlaylist playListData == null",
                        null, nameof(ConvertPlaylist));
                    // A null conversion stops the loop. Later playlists are left out, and the
                    // returned list is shorter than the input.
                    break;
                }

                playListSourcesList.Add(playListData);
            }
           
            return playListSourcesList;
        }

        /// <summary>
        /// 转换播放单
        /// </summary>
        /// <returns></returns>
        public PlayListData ConvertPlaylist(PlayListData playListData, DeviceModel deviceModel ,bool isExport=false,bool isUDiskPlay=false, bool isPreview = false)
        {
            if (playListData == null) { return null; }

            // 【AI水印调试】在转换之前，快照每个窗口的AiGenerated状态，转换结束后还原。
            // 使用Uuid作为稳定键：序列化往返可能改变List内容顺序（ZOrder排序、重建等）。
            Dictionary<Guid, bool> aiGeneratedSnapshot = isExport ? SnapshotAiGeneratedFlags(playListData) : null;

            //播放单是否是竖版
            bool isVertical = (playListData.ProgramModel == (int)ProgramModelEnum.VERTICAL);

            //序列化得到副本
            string str = iJsonConvert.SerializeObject(playListData, Formatting.Indented);

            //是否 长屏
            bool isLongScreenProgram = false;
            // Deserializing the indented JSON gives a deep copy, and all later changes go to that
            // copy. The exception is the Metadata objects looked up from the source by Uuid, which
            // are assigned, not copied, so they are shared with the source.
            PlayListData play = iJsonConvert.DeserializeObject<PlayListData>(str);
            if (play == null) { return null; }
            
            // These three are copied by hand after the round trip, so the copy keeps the source's
            // values even if serialization does not carry them.
            play.IsSuperWideScreen = playListData.IsSuperWideScreen;
            play.Height = playListData.Height;
            play.Width = playListData.Width;

            FoldModel tempFM = null;
            // Long-screen folding is decided only for device publishing or U-disk play. For other
            // exports, tempFM stays null and isLongScreenProgram stays false, and that flag guards
            // every later use of tempFM.
            if (!isExport || isUDiskPlay)
            {
                //是否 长屏
                isLongScreenProgram = IsLongScreenProgram(play, deviceModel);

                //获取 长屏的 折叠模型
                if (isLongScreenProgram)
                {
                    tempFM = GetLongScreenFoldModel(play, deviceModel);
                }
            }

            play.Id = playListData.Id; //（本地使用）
            // Per-playlist id blocks are built as text: Id 0 gives 100000 and 200000, and Id 3
            // gives 400000 and 500000. Despite the names, container ids in this method come from
            // WidgetIndex and widget ids from WidgetContainerIndex, as the argument order of the
            // calls below shows. In playlist 0 the first container is 200000 and its first widget
            // is 100000.
            var WidgetContainerIndex = System.Convert.ToInt32($"{playListData.Id + 1}00000");
            var WidgetIndex = System.Convert.ToInt32($"{playListData.Id + 2}00000");
            int sceneIndex = 0;
          
            //转换控件 
            foreach (SceneData sd in play.SceneItems)
            {
                // Collects this scene's containers after splitting. The page's container list is
                // rebuilt from it below.
                List<WidgetContainerData> scWCList = new List<WidgetContainerData>();//容器和控件转换后的容器

                foreach (WidgetContainerData WCItem in sd.Page.WidgetContainers)
                {
                    // The container's own Layout object is kept and later reused by the rebuilt
                    // container, so the screen size set here carries through.
                    Layout WClayout = WCItem.Layout;//容器布局
                    WClayout.screenWidth = play.Width;
                    WClayout.screenHeight = play.Height;

                    //控件转容器
                    List<WidgetContainerData> optionalList = new List<WidgetContainerData>();
                    foreach (WidgetData widgetItem in WCItem.Contents.Widgets)
                    {
                        if (widgetItem.Type == MediaTypeEnum.OfficeControl.ToString())
                        {
                            // An Office widget without readable metadata is skipped entirely,
                            // including the remaining-duration update.
                            var officeModel = widgetItem.GetMetadata<OfficeData>();
                            if (officeModel == null) { continue; }
                            // Export keeps the Excel widget whole and only drops the cropped
                            // header image from its page list, because Convert_WidgetContainers
                            // uploads the header separately.
                            if (isExport && officeModel.OfficeType == OfficeDataType.Excel && officeModel.FixedRows > 0)
                            {
                                officeModel.ImagePaths = GetOfficePageImagesForExport(officeModel).ToList();
                            }

                            if (!isExport && officeModel.FixedRows > 0 && officeModel.OfficeType == OfficeDataType.Excel)
                            {
                                // ⚠️ 关键诊断：记录 ConvertOffice 入参
                                // 如果 WCItem.Layout 仍是 "80%/23.9%" 这种百分比值，说明 UpdateFixedRowsLayout() 没
                                // 被执行或执行时 presenter 为 null；ConvertWidgetContainerData 内部的百分比检测会
                                // 失败，导致不拆分。
                                NLogHelper.LogDebug(LogModuleType.UI,
                                    $"表格固定行: 开始转换 场景={sd.Name} 页面={sd.Page?.Name} 容器={WCItem.Name} "
                                    + $"Layout(x={WCItem.Layout?.x},y={WCItem.Layout?.y},w={WCItem.Layout?.width},h={WCItem.Layout?.height}) "
                                    + $"FixedRows={officeModel.FixedRows} 屏幕={play.Width}x{play.Height}");
                                // ConvertOffice and ConvertWidgetContainerData read the widget's
                                // Layout and ZOrder, so the container's values are copied onto the
                                // widget first.
                                widgetItem.ZOrder = WCItem.ZOrder;
                                widgetItem.Layout = WCItem.Layout;

                                // 先清空列表，确保只包含拆分后的容器
                                optionalList.Clear();
                                
                                // Splits the widget into a header picture container and a
                                // scrolling picture-group container. These two then replace the
                                // whole original container.
                                var splitResults = ConvertOffice(widgetItem, (play.Width, play.Height), isLongScreenProgram, tempFM, isExport, ref WidgetIndex, ref WidgetContainerIndex);
                                NLogHelper.LogDebug(LogModuleType.UI,
                                    $"表格固定行: 转换完成 容器={WCItem.Name} 拆分为 {splitResults.Count} 个WidgetContainer");
                                foreach (var item in splitResults)
                                {
                                    // Marks the split results as parent containers, so the
                                    // renumbering loop below wraps them like any original
                                    // container.
                                    item.PCType = 1;
                                    optionalList.Add(item);
                                }
                                // Stops at the first Excel widget that was split. Any later
                                // widgets in this container are neither converted nor passed to
                                // UpdateRemainDuration.
                                break;
                            }
                        }

                        // 更新剩余持续时间
                        UpdateRemainDuration(widgetItem);
                    }



                    // 如果有拆分后的容器，使用拆分后的；否则使用原始容器
                    if (optionalList != null && optionalList.Count > 0)
                    {
                        scWCList.AddRange(optionalList);
                    }
                    else
                    {
                        WCItem.PCType = 1;// 父容器，用来组装用的，最终会删掉
                        scWCList.Add(WCItem);//添加「容器下的」不是特殊类型的控件数据
                    }
                }

                // The page list is cleared and refilled from scWCList, with layouts rewritten as
                // percentages of the program size. Example at width 1920: "480" becomes 480 px and
                // then "25%", while "25%" stays "25%", so values that are already relative pass
                // through unchanged.
                sd.Page.WidgetContainers.Clear();

                //容器反算
                foreach (WidgetContainerData item in scWCList)
                {
                    Layout layoutItem = item.Layout;
                    if (layoutItem != null)
                    {
                        double Lx = LayoutValueToPixels(layoutItem.x, play.Width);
                        double Ly = LayoutValueToPixels(layoutItem.y, play.Height);
                        double Lw = LayoutValueToPixels(layoutItem.width, play.Width);
                        double Lh = LayoutValueToPixels(layoutItem.height, play.Height);

                        layoutItem.Setxyzwh(
                            x: $"{Lx / play.Width * 100}%",
                            y: $"{Ly / play.Height * 100}%",
                            width: $"{Lw / play.Width * 100}%",
                            height: $"{Lh / play.Height * 100}%");
                    }
                    sd.Page.WidgetContainers.Add(item);
                }
            }
            
            // 场景编码处理
            foreach (SceneData sd in play.SceneItems)
            {
                // Scenes and their pages share one id, counting from 0 within each playlist. A
                // blank Rules value defaults to TIMES.
                sd.Id = sceneIndex++;
                sd.Page.Id = sd.Id;
                sd.Enable = true;
                sd.BackgroundColor = "#00000000";
                sd.BackgroundDrawable = "";
                sd.BackgroundMusic = "";
                if (string.IsNullOrWhiteSpace(sd.Rules))
                {
                    sd.Rules = "TIMES";
                }
                sd.Type = "PAGE";
                List<WidgetContainerData> scWCList = new List<WidgetContainerData>();

                //排除长屏超出边界的控件
                if (isLongScreenProgram)
                {
                    // Only loose page widgets are checked here. The single-fold model from
                    // GetLongScreenFoldModel tests only the boundary at 0, so a widget counts as
                    // crossing only when it starts before 0 and ends after it.
                    foreach (WidgetData widgetItem in sd.Page.Widgets)
                    {
                        if (IsCrossLine(tempFM, widgetItem))
                        {
                            ConvertToFoldWidget(tempFM, widgetItem);
                        }
                    }
                }

                foreach (WidgetContainerData item in sd.Page.WidgetContainers)
                {
                    // StyleForExpress keeps the style as edited. A custom border picture (style
                    // above 5, with the file present) is renamed to its content hash plus
                    // extension, and its style is set to 102. The local path is kept in
                    // OriginalBorderSource, so frame.png becomes <md5>.png.
                    item.Border.StyleForExpress = item.Border.Style;
                    if (item.Border.Style > 5 && File.Exists(item.Border.BorderSource))
                    {
                        var source = item.Border.BorderSource;
                        var md5 = FileManager.GetMD5WithFilePath(item.Border.BorderSource);
                        item.Border.Style = 102;
                        item.Border.OriginalBorderSource = source;
                        item.Border.BorderSource = md5+ Path.GetExtension(item.Border.BorderSource);
                    }

                    // The rebuilt container reuses the original's Layout and Border objects. Only
                    // the Id, the pick policy and Enable are new values.
                    var wcm = new WidgetContainerData
                    {
                        Id = WidgetIndex++,
                        PickPolicy = "ORDER",
                        Name = item.Name,
                        Layout = item.Layout,
                        Enable = true,
                        ZOrder = item.ZOrder,
                        AudioGroup = item.AudioGroup,//音乐组
                        Border = item.Border,
                        WCtype = item.WCtype//weight类型
                    };

                    //控件转换
                    WidgetContainerIndex = ConvertContainerDataToNewContainer(playListData, item, WidgetContainerIndex, sd, wcm, deviceModel, isExport);

                    scWCList.Add(wcm);
                }

                //约束条件转换
                for (int j = 0; j < sd.Page.Widgets.Count; j++)
                {
                    WidgetData widgetItem = sd.Page.Widgets[j];
                    // Captured before ConvertWidgetContainerData replaces the widget's Layout with
                    // a full-screen one. On a long screen, this original layout is put back on the
                    // new container.
                    Layout layoutItem = widgetItem.Layout;

                    int num = 0;
                    UpdateRemainDuration(widgetItem);

                    if (num == 0)//补充，现在控件转换为WidgetContainerData的操作都放在上面循环，保证先后相对顺序
                    {
                        WidgetContainerData WCDitem = ConvertWidgetContainerData(widgetItem, play.Width, play.Height, isLongScreenProgram, tempFM, isExport, ref WidgetIndex, ref WidgetContainerIndex);
                        if (widgetItem.Metadata != null) //补充，图片文件名模板
                        {
                            // Only Office, TABLE and VIDEO widgets keep their local source path in
                            // the publish JSON.
                            if (widgetItem.Type != nameof(MediaTypeEnum.OfficeControl)&&widgetItem.Type != nameof(MediaTypeEnum.TABLE) && widgetItem.Type != nameof(MediaTypeEnum.VIDEO))
                            {
                                widgetItem.OriginalDataSource = null;
                            }
                            // Metadata is taken from the source playlist's loose widget with the
                            // same Uuid, with the last match winning, and is then converted by
                            // ConvertMetadata. The object is shared with the source, not copied.
                            foreach (var scene in playListData.SceneItems)
                            {
                                foreach (var item in scene.Page.Widgets )
                                {
                                    if (item.Uuid==widgetItem.Uuid )
                                    {
                                        widgetItem.Metadata = item.Metadata;
                                    }
                                }
                            }
                            
                            widgetItem.Metadata = ConvertMetadata(widgetItem,isExport);
                            sd.Thumbpath = null;
                        }
                        if (isLongScreenProgram) { WCDitem.Layout = layoutItem; }
                       
                        sd.Page.WidgetContainers.Add(WCDitem);
                    }
                }

                //转换约束条件，都是xx时间 ~ 4012-01-01
                sd.Constraints ??= new List<Constraints>
                {
                    new Constraints
                    {
                        StartTime = "1970-01-01T00:00:00Z+08:00",
                        EndTime = "4012-01-01T23:59:59Z+08:00",
                        Cron = new List<string>() { "0 0 0 ? * 1,2,3,4,5,6,7" }
                    }
                };
                // CorrectConstraints reads entry 0, so it needs a non-empty list. The default
                // above supplies one when the scene had none.
                CorrectConstraints(sd.Constraints);
                // Loose widgets now live in their own containers, so the page's widget list is
                // emptied before publishing.
                sd.Page.Widgets.Clear();
                //长屏，调整容器布局
                if (isLongScreenProgram)
                {
                    {
                        //横版，调整容器布局
                        foreach (WidgetContainerData wcItem in sd.Page.WidgetContainers)
                        {
                            // fm describes this container's pixel rectangle on the original
                            // program canvas. It is shared by every widget in the container that
                            // had no Fold.
                            var isContain = false;

                            //当前折叠模型
                            FoldModel fm = new FoldModel();
                            fm.FoldWidth = (int)playListData.Width;
                            fm.FoldHeight = (int)playListData.Height;
                           

                            SourceRect source = new SourceRect();
                            source.StartX = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.x, fm.FoldWidth));
                            source.StartY = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.y, fm.FoldHeight));
                            source.Width = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.width, fm.FoldWidth));
                            source.Height = System.Convert.ToInt32(LayoutValueToPixels(wcItem.Layout.height, fm.FoldHeight));
                            fm.SourceRect = source;
                            fm.Enable = true;

                            foreach (var item in wcItem.Contents.Widgets)
                            {
                                //情况1：控件区域不跨折叠
                                if (item.Fold == null)
                                {
                                    item.Fold = fm;
                                }

                                //补充Fold属性
                                item.Fold.SourceRect = source;
                                // Fold sizes are overwritten with the long-screen model's sizes,
                                // including folds that ConvertToFoldWidget built earlier.
                                item.Fold.FoldWidth = tempFM.FoldWidth;
                                item.Fold.FoldHeight = tempFM.FoldHeight;

                                // A fold with layout pieces marks the container as spanning
                                // screens. Such folds come from ConvertToFoldWidget or are
                                // inherited from a folded container.
                                if (item.Fold.LayoutItems.Count != 0)
                                {
                                    isContain = true;
                                }

                                //特殊类型的情况特殊处理
                                if (!playListData.IsSuperWideScreen
                                    && item.Fold.LayoutItems.Count == 0
                                    && !isUDiskPlay)
                                {
                                    // Outside the super-wide and U-disk cases, a widget whose fold
                                    // has no pieces loses its Fold.
                                    item.Fold = null;
                                }
                            }

                            //右下角透明框 or 控件区域不跨折叠
                            if (playListData.IsSuperWideScreen || isContain || isUDiskPlay && !isVertical)
                            {
                                // The condition reads: super-wide, or spanning screens, or (U-disk
                                // play and not vertical), because && binds tighter than ||.
                                wcItem.Layout.Setxyzwh("0%", "0%", "100%", "100%");
                            }
                            // 预览功能预计也得走只需修改分割渲染，所以把预览放在上一个if里
                            else if(!isPreview)
                            {
                                // In the non-preview, single-screen case, widgets whose Fold was
                                // just removed get the container fold back before the container is
                                // stretched to full screen. In preview neither branch runs, and
                                // the container keeps its layout.
                                foreach (WidgetData wdItem in wcItem.Contents.Widgets)
                                {
                                    //情况1：控件区域不跨折叠
                                    if (wdItem.Fold == null)
                                    {
                                        wdItem.Fold = fm;
                                    }

                                    //补充Fold属性
                                    wdItem.Fold.SourceRect = source;
                                    wdItem.Fold.FoldWidth = tempFM.FoldWidth;
                                    wdItem.Fold.FoldHeight = tempFM.FoldHeight;
                                }

                                //单折叠
                                wcItem.Layout.Setxyzwh("0%", "0%", "100%", "100%");
                            }

                            //背景透明
                            wcItem.Border = null;
                        }
                    }
                }               
            }

            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new PublishContractResolver()
            };

            // 记录转换开始
            NLogHelper.LogInfo(LogModuleType.UI, $"开始处理播放时长转换，节目UUID: {play.Uuid}，页面数量: {play.SceneItems?.Count ?? 0}", "ConvertPlaylist");

            // A RepeatCount of 0 is raised to 1, meaning play once. Convert_SceneItems has already
            // folded counts above 1 into the duration and set them to 1.
            foreach (SceneData sd in play.SceneItems)
            {
                //  页面播放次数为0，处理方式：设置为1
                if (sd.RepeatCount == 0) 
                {
                    sd.RepeatCount = 1;// 默认为1，播放1次
                    NLogHelper.LogDebug(LogModuleType.UI, $"页面 {sd.Page?.Name} (UUID: {sd.Uuid}) 重复次数为0，已重置为1", "ConvertPlaylist");
                }

                // 转换 WidgetData 的播放时长
                foreach (WidgetData widgetItem in sd.Page.Widgets)
                {
                    // 处理 ARCH_TEXT 类型控件（从 metadata 中获取背景音乐的 Duration，单位为秒）
                    if (widgetItem.Type == MediaTypeEnum.ARCH_TEXT.ToString())
                    {
                        var richTextInfo = widgetItem.Metadata as RichTextInfo;
                        if (richTextInfo?.Content?.BackgroundMusic != null)
                        {
                            var originalDuration = richTextInfo.Content.BackgroundMusic.Duration;
                            // The multiplication is unconditional, so a given metadata object must
                            // pass through here only once: 30 seconds becomes 30000 ms.
                            richTextInfo.Content.BackgroundMusic.Duration *= 1000; // 秒转毫秒
                            NLogHelper.LogDebug(LogModuleType.UI, $"窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 背景音乐时长转换：{originalDuration}秒 -> {richTextInfo.Content.BackgroundMusic.Duration}毫秒，窗口媒体播放时长: {widgetItem.Duration}毫秒", "ConvertPlaylist");
                        }
                    }
                }

                // 转换 WidgetContainerData 中的 WidgetData 播放时长
                foreach (WidgetContainerData widgetContainerItem in sd.Page.WidgetContainers)
                {
                    foreach (WidgetData widgetItem in widgetContainerItem.Contents.Widgets)
                    {
                        // 处理 ARCH_TEXT 类型控件（从 metadata 中获取背景音乐的 Duration，单位为秒）
                        if (widgetItem.Type == MediaTypeEnum.ARCH_TEXT.ToString())
                        {
                            var richTextInfo = widgetItem.Metadata as RichTextInfo;
                            if (richTextInfo?.Content?.BackgroundMusic != null)
                            {
                                var originalDuration = richTextInfo.Content.BackgroundMusic.Duration;
                                richTextInfo.Content.BackgroundMusic.Duration *= 1000; // 秒转毫秒
                                NLogHelper.LogDebug(LogModuleType.UI, $"窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 背景音乐时长转换：{originalDuration}秒 -> {richTextInfo.Content.BackgroundMusic.Duration}毫秒，窗口媒体播放时长: {widgetItem.Duration}毫秒", "ConvertPlaylist");
                            }
                        }
                        else if (widgetItem.Type == MediaTypeEnum.TABLE.ToString())
                        {
                            // Tables that came from a database, with OriginalType DATABASE set by
                            // ConvertMetadata, hold DataBaseInfos metadata; other tables hold
                            // TableInfo.
                            if (widgetItem.OriginalType == MediaTypeEnum.DATABASE.ToString())
                            {
                                var tableInfo = widgetItem.GetMetadata<DataBaseInfos>();
                                if (tableInfo != null)
                                {
                                    var tempTableInfo = tableInfo;
                                    // DataBase类型的每页播放时长单位是毫秒，下发时转成秒
                                    
                                    if (tempTableInfo?.Content?.DisplayStyle?.PageSwitchAttributes != null)
                                    {
                                        var originalRemainDuration = tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;
                                        // 表格时长是以表格形式显示，每页时长表现出来的时长
                                        if (tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration > 900)
                                        {
                                            // Math.Round uses banker's rounding by default: 1500
                                            // gives 2, 2500 also gives 2, and 950 gives 1. Values
                                            // of 900 and below are left as seconds.
                                            tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = (int)Math.Round(tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration / 1000.0);
                                            NLogHelper.LogDebug(LogModuleType.UI, $"表格窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 每页时长转换：{originalRemainDuration}毫秒 -> {tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒，窗口媒体播放时长: {widgetItem.Duration}毫秒", "ConvertPlaylist");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                var tableInfo = widgetItem.GetMetadata<TableInfo>();
                                if (tableInfo != null)
                                {
                                    var tempTableInfo = tableInfo;
                                    // 每页播放时长超过900视为毫秒，下发时转成秒
                                    if (tempTableInfo?.Content?.DisplayStyle?.PageSwitchAttributes != null)
                                    {
                                        var originalRemainDuration = tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;

                                        // 表格时长是以表格形式显示，每页时长表现出来的时长
                                        if (tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration > 900)
                                        {
                                            // Uses the same threshold and rounding as the database
                                            // branch: 3400 gives 3, and 900 stays 900.
                                            tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = (int)Math.Round(tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration / 1000.0);
                                            NLogHelper.LogDebug(LogModuleType.UI, $"表格窗口 {widgetItem.Name} (UUID: {widgetItem.Uuid}) 每页时长转换：{originalRemainDuration}毫秒 -> {tempTableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒，窗口媒体播放时长: {widgetItem.Duration}毫秒", "ConvertPlaylist");
                                        }
                                    }
                                }
                            }
                            
                        }
                    }
                }
            }

            NLogHelper.LogInfo(LogModuleType.UI, "播放时长转换处理完成", "ConvertPlaylist");


            // 【AI水印调试】还原AiGenerated状态
            if (isExport && aiGeneratedSnapshot != null)
            {
                // Puts the AiGenerated values snapshotted from the source back onto the converted
                // copy, matched by Uuid.
                RestoreAiGeneratedFlags(play, aiGeneratedSnapshot);
            }
            
            return play;
        }

        /// <summary>
        /// Returns ImagePaths unchanged unless the widget is an Excel sheet with fixed rows and a
        /// header image. In that case it drops entries whose file name is Head_cropped.png,
        /// compared case-insensitively. The filter is lazy and runs when the caller enumerates it.
        /// </summary>
        private static IEnumerable<string> GetOfficePageImagesForExport(OfficeData officeModel)
        {
            if (officeModel.OfficeType != OfficeDataType.Excel
                || officeModel.FixedRows <= 0
                || string.IsNullOrWhiteSpace(officeModel.HeadImagePath))
            {
                return officeModel.ImagePaths;
            }

            return officeModel.ImagePaths.Where(path =>
                !string.Equals(Path.GetFileName(path), "Head_cropped.png", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 转换场景
        /// </summary>
        /// <param name="SceneItems"></param>
        /// <param name="duList"></param>
        /// <param name="audioDataList"></param>
        public static void Convert_SceneItems(List<SceneData> SceneItems, ref List<DesUnit> duList, ref List<AudioListData> audioDataList, string ProgramUuid, List<brireria.Core.Device.Model.Publish.FileInfo> pageThumbnailList, bool isLower = false, bool isExport = false)
        {
            // ==================== 版本兼容性处理：避免老版本设备的严重 bug ====================
            // 发布前处理：将 RepeatCount > 1 的情况合并到 Duration 中，将 RepeatCount 设置为 1
            // 这样可以兼容老版本设备，避免其严重 bug，同时不导致误差丢失
            // 
            // 处理规则：
            // 1. RepeatCount = 0 或 1：保持原状，不处理
            // 2. RepeatCount > 1：计算 Duration = Duration * RepeatCount，然后设置 RepeatCount = 1
            // 3. 空引用处理：如果 RepeatCount 为 null，视为 1，保持原状
            //
            // 注意：时间单位转换（秒转毫秒）统一在 ConvertPlaylist 中进行
            foreach (var item in SceneItems)
            {
                if (item?.Page == null) continue;
                
                // 处理该页面下的所有 WidgetData（不在容器中的媒体）
                if (item.Page.Widgets != null)
                {
                    foreach (var widgetData in item.Page.Widgets)
                    {
                        if (widgetData == null) continue;
                        
                        // 播放次数处理（发布前优化）：将 RepeatCount > 1 的情况合并到 Duration 中，将 RepeatCount 设置为 1
                        // 说明：为了兼容老版本设备的严重 BUG，发布给固件的时候，需要将次数*时长写进去。
                        if (widgetData.RepeatCount != null)
                        {
                            // Example: a Duration of 5000 ms with RepeatCount 3 becomes 15000 ms
                            // with RepeatCount 1. Because the count becomes 1, running the method
                            // again on the same model does not multiply a second time.
                            if (widgetData.RepeatCount > 1)
                            {
                                // 保存原始时长（毫秒）
                                var originalDuration = widgetData.Duration;
                                var originalRepeatCount = widgetData.RepeatCount.Value;
                                
                                // 计算总时长：原始时长（毫秒）* 播放次数
                                widgetData.Duration = originalDuration * originalRepeatCount;
                                
                                // 将播放次数设置为 1
                                widgetData.RepeatCount = 1;
                                
                                NLogHelper.LogDebug($"下发前兼容处理：媒体 {widgetData.Name} (UUID: {widgetData.Uuid}) 次数转换：时长 {originalDuration}ms × 次数 {originalRepeatCount} = {widgetData.Duration}ms，次数已设置为1");
                            }
                            // RepeatCount = 0 或 1 的情况，保持原状，不处理
                        }
                        // RepeatCount == null 的情况（空引用），视为 1，保持原状
                    }
                }
                
                // 处理该页面下所有窗口（WidgetContainer）中的媒体（Widget）
                if (item.Page.WidgetContainers != null)
                {
                    foreach (var wc in item.Page.WidgetContainers)
                    {
                        if (wc?.Contents?.Widgets == null) continue;
                        
                        // 遍历窗口中的所有媒体
                        foreach (var widgetData in wc.Contents.Widgets)
                        {
                            if (widgetData == null) continue;
                            
                            // 播放次数处理（发布前优化）：将 RepeatCount > 1 的情况合并到 Duration 中，将 RepeatCount 设置为 1
                            if (widgetData.RepeatCount != null)
                            {
                                // Widgets inside containers are folded the same way. A container
                                // without contents is skipped.
                                if (widgetData.RepeatCount > 1)
                                {
                                    // 保存原始时长（毫秒）
                                    var originalDuration = widgetData.Duration;
                                    var originalRepeatCount = widgetData.RepeatCount.Value;
                                    
                                    // 计算总时长：原始时长（毫秒）* 播放次数
                                    widgetData.Duration = originalDuration * originalRepeatCount;
                                    
                                    // 将播放次数设置为 1
                                    widgetData.RepeatCount = 1;
                                    
                                    NLogHelper.LogDebug($"下发前兼容处理：容器内媒体 {widgetData.Name} (UUID: {widgetData.Uuid}) 次数转换：时长 {originalDuration}ms × 次数 {originalRepeatCount} = {widgetData.Duration}ms，次数已设置为1");
                                }
                                // RepeatCount = 0 或 1 的情况，保持原状，不处理
                            }
                            // RepeatCount == null 的情况（空引用），视为 1，保持原状
                        }
                    }
                }
            }
            // ==================== 播放次数处理结束 ====================

            // 准备占位图处理 - 发布过程中的转场图
            string defultPicPath = CommonFolderHelper.GetStartupPath("PlaceholderPicture.png", "Images");
            // The placeholder is hashed once per call and reused for every scene that has no
            // screenshot.
            string defultPicPath_newMd5 = FileManager.GetMD5WithFilePath(defultPicPath);
            string defultPicPath_newName = defultPicPath_newMd5 + ".png";

            // Shared by Convert_AudioListData across all scenes of this call, so audio list files
            // are numbered 1, 2, … in scene order, skipping scenes without music.
            int sceneContainerIndex = 0;
            // Audio runs first: in isLower mode it copies the page's audio list onto the first
            // container, and Convert_WidgetContainers then lists that container's music files.
            foreach (var item in SceneItems)
            {
                // 处理音频
                Convert_AudioListData(item, ref audioDataList, ref duList, ref sceneContainerIndex, isLower);
                // 处理下发媒体
                Convert_Widgets(item.Page.Widgets.ToList(), ref duList);
                // 处理窗口里面包含下发媒体(文本、图片、颜色文本、视频等)
                Convert_WidgetContainers(item.Page.WidgetContainers.ToList(), ref duList, isExport);


                //场景缩略图
                brireria.Core.Device.Model.Publish.FileInfo fileItem = new brireria.Core.Device.Model.Publish.FileInfo(
                    defultPicPath,
                    defultPicPath_newMd5,
                    FileManager.GetFileSizeByFilePath(defultPicPath),
                    defultPicPath_newName);
                // Preference order: the automatic snapshot named after the scene Uuid, then the
                // scene's custom thumbnail file, and otherwise the placeholder.
                var shotPicPath = CommonFolderHelper.GetThumbnailPath($"{item.Uuid}.jpg", ProgramUuid);
                var customShotPicPath = CommonFolderHelper.GetThumbnailPath(item.Thumbnail ?? "", ProgramUuid);

                if (File.Exists(shotPicPath))
                {
                    string shotPicPath_newMd5 = FileManager.GetMD5WithFilePath(shotPicPath);
                    fileItem = new brireria.Core.Device.Model.Publish.FileInfo(
                     shotPicPath,
                    shotPicPath_newMd5,
                    FileManager.GetFileSizeByFilePath(shotPicPath),
                    shotPicPath_newMd5 + Path.GetExtension(shotPicPath));
                }
                else if(File.Exists(customShotPicPath))
                {
                    string shotPicPath_newMd5 = FileManager.GetMD5WithFilePath(customShotPicPath);
                    fileItem = new brireria.Core.Device.Model.Publish.FileInfo(
                     customShotPicPath,
                    shotPicPath_newMd5,
                    FileManager.GetFileSizeByFilePath(customShotPicPath),
                    shotPicPath_newMd5 + Path.GetExtension(customShotPicPath));
                }
               
                // The scene now refers to the upload name, a hash plus extension. Thumbnails with
                // the same name are listed once across all scenes and playlists that share
                // pageThumbnailList.
                item.Thumbnail = fileItem.Name;
                if (!pageThumbnailList.Any(x => x.Name == fileItem.Name))
                {
                    pageThumbnailList.Add(fileItem);
                }
               
            }

        }

        /// <summary>
        /// 将布局字符串解析为具体的像素数值，同时兼容百分比和绝对像素两种格式。
        /// </summary>
        /// <param name="value">布局字段中的原始值（可能为像素值或百分比）。</param>
        /// <param name="dimension">该布局所属维度的总尺寸（宽或高，以像素为单位）。</param>
        /// <returns>返回基于实际尺寸换算出的像素值。</returns>
        private static double LayoutValueToPixels(string value, double dimension)
        {
            // Examples: "25%" at 1920 gives 480, "12.5%" at 1080 gives 135, " 300 " gives 300
            // whatever the dimension, and null or blank gives 0.
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0d;
            }

            var trimmedValue = value.Trim();
            // A % anywhere marks the value as relative. Every % is removed before parsing.
            bool isPercentValue = trimmedValue.Contains("%");
            double numericValue = CustomConvert.ToDouble(trimmedValue.Replace("%", string.Empty));

            if (!isPercentValue)
            {
                return numericValue;
            }

            return numericValue * dimension / 100d;
        }



        /// <summary>
        /// 表格「固定行分割」：固定行区域拆成静态图片窗口 + 可滚动图片组窗口。
        /// FixedRows > 0 时拆为两个 WidgetContainer：
        ///   1. Static：PICTURE 容器，使用 HeadImagePath 裁剪缓存图，放在原始坐标
        ///   2. Scroll：PICTURE_GROUP 容器，使用 ImagePaths 滚动图片组，放在固定行下方，
        ///      高度 = 总高 - 头图高度
        /// </summary>
        /// <returns>返回多个WidgetContainerData（Static + Scroll两个容器）</returns>
        private List<WidgetContainerData> ConvertOffice(WidgetData item, (double width, double height) dimensions, bool isLongScreen, FoldModel tempFM, bool isExport, ref int WidgetContainerIndex, ref int WidgetIndex)
        {
            if (item.Type != MediaTypeEnum.OfficeControl.ToString())
            {
                return new List<WidgetContainerData> { };
            }

            var officeModel = item.GetMetadata<OfficeData>();
            if (officeModel == null)
            {
                return new List<WidgetContainerData> { };
            }

            // 存储拆分后的两个容器
            List<WidgetContainerData> newWidgetContainerDatas = new List<WidgetContainerData> { };

            // 深拷贝 WidgetData 用于创建固定行容器
            var targetWidget = iJsonConvert.CopyObject(item);
            if (targetWidget == null)
            {
                return new List<WidgetContainerData> { };
            }

            // --- 计算原始坐标（像素） ---
            int fixedRowMaxHeight = ImageHelper.GetIntResolution(officeModel.HeadImagePath).height;
            // The header height is the header image's own pixel height, not scaled to the layout.
            // Example at 1920x1080, with layout 10%, 20%, 50%, 50% and a 60 px header: x 192, y
            // 216, width 960, height 540.
            double x = LayoutValueToPixels(item.Layout.x, dimensions.width);
            double y = LayoutValueToPixels(item.Layout.y, dimensions.height);
            double fixedWidth = LayoutValueToPixels(item.Layout.width, dimensions.width);
            double fixedHeight = LayoutValueToPixels(item.Layout.height, dimensions.height);

            var containsPercentLayout = (item.Layout.x?.Contains("%") ?? false)
                                     || (item.Layout.y?.Contains("%") ?? false)
                                     || (item.Layout.width?.Contains("%") ?? false)
                                     || (item.Layout.height?.Contains("%") ?? false);
            NLogHelper.LogDebug(LogModuleType.UI,
                $"ConvertOffice 固定行: 屏幕={dimensions.width}x{dimensions.height} "
                + $"原始Layout(x={item.Layout.x},y={item.Layout.y},w={item.Layout.width},h={item.Layout.height}) 含百分比={containsPercentLayout} "
                + $"换算像素(x={x:F0},y={y:F0},w={fixedWidth:F0},h={fixedHeight:F0}) 头图高={fixedRowMaxHeight}");

            // ========== 容器1：静态图片（HeadImagePath 裁剪缓存图）==========
            targetWidget.Type = "PICTURE";
            // Container 1 is a deep copy turned into a plain picture of the header image, uploaded
            // under its hash name. In the example it covers 192, 216 with size 960 x 60.
            targetWidget.OriginalDataSource = officeModel.HeadImagePath;
            targetWidget.ShowPic = officeModel.HeadImagePath;
            targetWidget.DataSource = FileManager.GetMD5WithFilePath(officeModel.HeadImagePath) + Path.GetExtension(officeModel.HeadImagePath);

            targetWidget.Layout.screenWidth = dimensions.width;
            targetWidget.Layout.screenHeight = dimensions.height;
            targetWidget.Layout.Setxyzwh(
                x: x.ToString(),
                y: y.ToString(),
                width: fixedWidth.ToString(),
                height: fixedRowMaxHeight.ToString());

            // Picture widgets carry no Office metadata.
            targetWidget.Metadata = null;

            // Pixel strings are accepted because LayoutValueToPixels treats values without % as
            // pixels. The container comes back with a percentage layout.
            WidgetContainerData WCDitem = ConvertWidgetContainerData(targetWidget, dimensions.width, dimensions.height, isLongScreen, tempFM, isExport, ref WidgetContainerIndex, ref WidgetIndex);
            newWidgetContainerDatas.Add(WCDitem);

            // ========== 容器2：滚动图片组（ImagePaths，放在固定行下方，高度=总高-固定行高度）==========
            WidgetData targetWidget_img = item;
            // Container 2 reuses the original widget object itself, so the caller's widget is
            // changed. In the example it sits at y 276 with height 540 − 60 = 480.
            targetWidget_img.Layout.screenWidth = dimensions.width;
            targetWidget_img.Layout.screenHeight = dimensions.height;

            double imgY = y + fixedRowMaxHeight;
            double imgHeight = fixedHeight - fixedRowMaxHeight;
            var ImageContainerLayoutWidth = fixedWidth;
            NLogHelper.LogDebug(LogModuleType.UI,
                $"ConvertOffice 固定行: 固定区rect(x={x:F0},y={y:F0},w={fixedWidth:F0},h={fixedRowMaxHeight}) "
                + $"可滚动区rect(x={x:F0},y={imgY:F0},w={ImageContainerLayoutWidth:F0},h={imgHeight:F0})");
            targetWidget_img.Layout.Setxyzwh(
                x: x.ToString(),
                y: imgY.ToString(),
                width: ImageContainerLayoutWidth.ToString(),
                height: imgHeight.ToString());
            WidgetContainerData WCDitem_img = ConvertWidgetContainerData(targetWidget_img, dimensions.width, dimensions.height, isLongScreen, tempFM, isExport, ref WidgetContainerIndex, ref WidgetIndex);
            // ConvertMetadata needs Type to still be OfficeControl. It builds the page picture
            // list and itself switches Type to PICTURE_GROUP, recording OfficeControl in
            // OriginalType.
            var img_scrolling_widget_metadata = ConvertMetadata(targetWidget_img,false);//Office转图片组   //纯图片滚动的内容组
            targetWidget_img.Metadata = img_scrolling_widget_metadata;
            targetWidget_img.Type = MediaTypeEnum.PICTURE_GROUP.ToString();
            newWidgetContainerDatas.Add(WCDitem_img);

            return newWidgetContainerDatas;
        }

        /// <summary>
        /// Registers a scene's background music. A non-empty page audio list takes the next shared
        /// number and is named audioList{n}.json on the list and on the scene, or on the first
        /// container in isLower mode. The list is queued for ConvertPlanlist, and each existing
        /// audio file is added to the upload list.
        /// </summary>
        public static void Convert_AudioListData(SceneData sceneData, ref List<AudioListData> audioDataList, ref List<DesUnit> duList, ref int nIndex,bool isLower=false)
        {
            AudioListData audioListData = sceneData.Page.Border.AudioListData;

            if (audioListData != null)
            {
                var audiolist = audioListData.audioList;
                // An empty list returns before the counter moves, so the numbering has no gaps.
                if (audiolist.Count == 0) return;//添加不为空的判断

                //处理背景音乐的文件名
                nIndex++;
                if (isLower)
                {
                    // isLower mode needs at least one container on the page.
                    sceneData.Page.WidgetContainers[0].Border.AudioListData = sceneData.Page.Border.AudioListData;
                    sceneData.Page.WidgetContainers[0].AudioGroup = $"audioList{nIndex}.json";
                }
                else
                {
                    sceneData.AudioGroup = $"audioList{nIndex}.json";
                }
                
                audioListData.AudioGroup = $"audioList{nIndex}.json";

                //添加音频资源
                foreach (var ad in audiolist)
                {
                    // Only files found in the audio folder are uploaded. Md5 is the stored file's
                    // name without its extension.
                    string path = CommonFolderHelper.GetAudioPath(ad.dataSource, "");
                    if (File.Exists(path))
                    {
                        string name = Path.GetFileNameWithoutExtension(path);
                        long fileSize = FileManager.GetFileSizeByFilePath(path);
                        DesUnit unit = new()
                        {
                            FileName = ad.dataSource,
                            Url = path,
                            Md5 = name,
                            Size = fileSize,
                            Type = MediaTypeEnum.AUDIO.ToString()
                        };
                        duList.Add(unit);
                    }
                }
                audioDataList.Add(audioListData);
            }
        }

        /// <summary>
        /// Collects upload entries for loose page widgets. Office and colorful-text widgets are
        /// skipped before any other step, including the border music copy.
        /// </summary>
        public static void Convert_Widgets(List<WidgetData> Widgets, ref List<DesUnit> duList)
        {
            foreach (var widgetItem in Widgets)
            {
                #region 处理  控件  的有些文件不是封装到控件内的问题，需要单独处理

                // bug.优盘发布图片和视频，没有将源文件发布出问题
                if (widgetItem.Type == MediaTypeEnum.OfficeControl.ToString()) { continue; }
                else if (widgetItem.Type == MediaTypeEnum.COLORFUL_TEXT.ToString()) { continue; }// 特殊类型的控件不处理，因为媒体是以容器方式组合
                else if (widgetItem.Type == MediaTypeEnum.ARCH_TEXT.ToString() ||
                    widgetItem.Type == MediaTypeEnum.PICTURE.ToString())//bug.图文横排，背景音乐没发
                {

                    // 单控件：文本框和图片：需要处理：背景音乐
                    foreach (var item in widgetItem.Border.AudioListData.audioList)
                    {
                        // Text and picture widgets carry their music on Border. Each music file
                        // found in the audio folder is listed.
                        string path = CommonFolderHelper.GetAudioPath(item.dataSource, "");
                        if (File.Exists(path))
                        {
                            string name = Path.GetFileNameWithoutExtension(path);
                            long fileSize = FileManager.GetFileSizeByFilePath(path);
                            DesUnit unit = new()
                            {
                                FileName = item.dataSource,
                                Url = path,
                                Md5 = name,
                                Size = fileSize,
                                Type = MediaTypeEnum.AUDIO.ToString()
                            };

                            duList.Add(unit);
                        }
                    }
                }
                else if (widgetItem.Type == MediaTypeEnum.VIDEO.ToString())
                {
                    // A split video uploads its segments instead of the original file, and nothing
                    // else is done for that widget.
                    List<VideoSegment> segList = widgetItem.Segments;
                    if (segList != null && segList.Count > 0)
                    {
                        AddVideoSegmentsToDuList(widgetItem, ref duList);
                        continue;
                    }
                }

                #endregion

                //补充：非特殊类型的情况（只有一个媒体，且可以直接从控件获得信息）
                if (!string.IsNullOrWhiteSpace(widgetItem.OriginalDataSource))
                {
                    #region 媒体（及其需要的参数）

                    DesUnit unit = new();

                    // A widget with a local source but no upload name is skipped.
                    if (string.IsNullOrWhiteSpace(widgetItem.DataSource)) { continue; }

                    unit.FileName = widgetItem.DataSource;
                    if (widgetItem.DataSource.Contains("."))
                    {
                        // Md5 is the part of the name before the first dot, with a trailing
                        // For1080 removed: ab12For1080.mp4 gives ab12, and a.b.png gives a.
                        unit.Md5 = widgetItem.DataSource.Split('.')[0];
                    }
                    else
                    {
                        unit.Md5 = widgetItem.DataSource;
                    }

                    if (unit.Md5 != null && unit.Md5.EndsWith("For1080"))
                    {
                        unit.Md5 = unit.Md5.Replace("For1080", string.Empty);
                    }

                    unit.FileName = widgetItem.DataSource;
                    unit.Url = widgetItem.OriginalDataSource;
                    unit.Type = widgetItem.Type;
                    unit.Name = widgetItem.Name;

                    unit.Size = GetWidgetMediaFileSize(widgetItem);

                    duList.Add(unit);

                    #endregion
                }

                //补充：有些文件不是封装到控件内的问题，需要单独处理
                if (widgetItem.Border != null)
                {
                    // Each music item whose local original exists is copied into the audio folder
                    // under its upload name.
                    foreach (var item in widgetItem.Border.AudioListData.audioList)
                    {
                        if (File.Exists(item.originalDataSource))
                        {
                            FileManager.CopyFile(item.originalDataSource,
                                CommonFolderHelper.GetAudioPath(item.dataSource, ""));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 单媒体上传以控件媒体文件为准：源文件存在时取其大小，否则使用控件记录的文件大小。
        /// </summary>
        private static long? GetWidgetMediaFileSize(WidgetData widgetItem)
        {
            // Prefers the real size of the local file and falls back to the stored FileSize, which
            // may be null.
            if (!string.IsNullOrWhiteSpace(widgetItem.OriginalDataSource)
                && File.Exists(widgetItem.OriginalDataSource))
            {
                return FileManager.GetFileSizeByFilePath(widgetItem.OriginalDataSource);
            }

            return widgetItem.FileSize;
        }

        private static void AddVideoSegmentsToDuList(WidgetData widget, ref List<DesUnit> duList)
        {
            int addedCount = 0;
            // Segments without a name are skipped. A named segment whose file is missing is still
            // listed, with size 0.
            var segments = widget.Segments ?? new List<VideoSegment>();
            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment.Name))
                {
                    continue;
                }

                var segmentPath = CommonFolderHelper.GetVideoSplitPath(segment.Name);
                long fileSize = File.Exists(segmentPath) ? FileManager.GetFileSizeByFilePath(segmentPath) : 0L;

                duList.Add(new DesUnit()
                {
                    FileName = segment.Name,
                    Url = segmentPath,
                    Md5 = Path.GetFileNameWithoutExtension(segment.Name),
                    Size = fileSize,
                    Type = widget.Type,
                    Name = widget.Name
                });
                addedCount++;
            }

            NLogHelper.LogDebug(LogModuleType.Video,
                $"VideoSplit TestCase10: Split media files added to duList for publish, " +
                $"widgetUuid={widget.Uuid}, addedCount={addedCount}, totalSegments={widget.Segments?.Count ?? 0}");
        }

        /// <summary>
        /// Collects upload entries for each container and its widgets, and renumbers the containers
        /// from 1000 on every call.
        /// </summary>
        public static void Convert_WidgetContainers(List<WidgetContainerData> WidgetContainers, ref List<DesUnit> duList,bool isExport=false)
        {
            // 窗口编号从1000开始生成
            int widgetTempIndex = 1000;
            foreach (var item in WidgetContainers)
            {
                item.Id = widgetTempIndex++;

                //背景音乐
                foreach (var item2 in item?.Border?.AudioListData.audioList)
                {
                    string path = CommonFolderHelper.GetAudioPath(item2.dataSource, "");
                    // Music is listed only when the file exists in the audio folder.
                    if (File.Exists(path))
                    {
                        FileManager.CopyFile(path, CommonFolderHelper.GetAudioPath(item2.dataSource, ""));

                        string text = Path.GetFileNameWithoutExtension(path);
                        long fileSize = FileManager.GetFileSizeByFilePath(path);
                        DesUnit unit = new()
                        {
                            FileName = item2.dataSource,
                            Url = path,
                            Md5 = text,
                            Size = fileSize,
                            Type = MediaTypeEnum.AUDIO.ToString()

                        };
                        duList.Add(unit);
                    }
                }

                //背景图片
                if (item.Border != null)
                {
                    // A border picture is copied, under its hash name, into the folder that
                    // GetAudioPath resolves, and listed as a PICTURE.
                    string path = item.Border.BorderSource;
                    if (File.Exists(path))
                    {
                        FileInfo fileInfo1 = new(path);
                        var newMd5 = FileManager.GetMD5WithFilePath(path);
                        FileManager.CopyFile(path, CommonFolderHelper.GetAudioPath(newMd5 + Path.GetExtension(path), ""));
                        DesUnit DesUnit = new()
                        {
                            FileName = newMd5 + Path.GetExtension(path),
                            Url = path,
                            Md5 = newMd5,
                            Size = fileInfo1.Length,
                            Type = MediaTypeEnum.PICTURE.ToString()
                        };
                        duList.Add(DesUnit);
                    }
                }

                // Fonts are gathered per container and de-duplicated before upload.
                List<string> fontNames = new();

                foreach (WidgetData widgetItem in item.Contents.Widgets)
                {

                    if (widgetItem.Type == MediaTypeEnum.OfficeControl.ToString())
                    {
                        var officeModel = widgetItem.GetMetadata<OfficeData>();
                        if (officeModel == null)
                        {
                            NLogHelper.LogError(LogModuleType.UI, "GetMetadata == null", null);
                            continue;
                        }
                        // Export also ships the Office source file itself, with the widget name as
                        // FileName and DataSource as Md5.
                        if (isExport ==true){
                            duList.Add(new DesUnit
                            {
                                FileName = widgetItem.Name,
                                Url = widgetItem.OriginalDataSource,
                                Md5 = widgetItem.DataSource,
                                Size = widgetItem.FileSize,
                                Type = MediaTypeEnum.OfficeControl.ToString()
                            });
                        }

                        //处理 头图
                        if (File.Exists(officeModel.HeadImagePath))
                        {
                            // The cropped header image is listed under its hash name whenever it
                            // exists, for export and publishing alike.
                            var md5 = FileManager.GetMD5WithFilePath(officeModel.HeadImagePath);
                            var name = md5 + Path.GetExtension(officeModel.HeadImagePath);
                            long fileSize = FileManager.GetFileSizeByFilePath(officeModel.HeadImagePath);
                            DesUnit unit = new()
                            {
                                FileName = name,
                                Url = officeModel.HeadImagePath,
                                Md5 = md5,
                                Size = fileSize,
                                Type = MediaTypeEnum.PICTURE.ToString()
                            };
                            duList.Add(unit);
                        }

                        //处理 图片们
                        // Excel 导出：去掉 Head 裁剪图，避免与发布链路中的头图重复 push Head_cropped.png
                        var imageSources = isExport
                            ? GetOfficePageImagesForExport(officeModel)
                            : officeModel.ImagePaths;
                        foreach (var path in imageSources)
                        {
                            if (File.Exists(path))
                            {
                                string md5 = FileManager.GetMD5WithFilePath(path);
                                // Export keeps the original file names of page images. Publishing
                                // renames them to hash plus extension, which matches the
                                // DataSource that ConvertMetadata writes into the picture list.
                                string name = isExport ? Path.GetFileName(path) : md5 + Path.GetExtension(path);
                                long fileSize = FileManager.GetFileSizeByFilePath(path);
                                DesUnit unit = new()
                                {
                                    FileName = name,
                                    Url = path,
                                    Md5 = md5,
                                    Size = fileSize,
                                    Type = MediaTypeEnum.PICTURE.ToString()
                                };
                                duList.Add(unit);
                            }
                        }
                        // Office widgets skip font collection and the generic media entry below.
                        continue;
                    }
                    else if (widgetItem.Type == MediaTypeEnum.COLORFUL_TEXT.ToString() ||
                        (widgetItem.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && widgetItem.OriginalType == MediaTypeEnum.COLORFUL_TEXT.ToString()))
                    { //需要检查文字类的背景媒体路径是不是依然为UI侧文件m_TempTexturePath，是的话需要更改路径为内置的桌面路径
                        //文字类的TexturePath路径直接映射到内置目录，用完删除即可
                        //发生在炫彩文字和字幕
                        var metadata = widgetItem.GetMetadata<ColorfulTextMediaInfo>();
                        if (metadata == null)
                        {
                            NLogHelper.LogInfo(LogModuleType.UI, "Convert container GetMetadata == null");
                            continue;
                        }
                        // The text's pre-rendered picture list is uploaded.
                        GetPictureListSource(metadata.PictureListSource, ref duList);

                        //需要加个炫彩文字纹理的文件特殊处理，炫彩文字需要加纹理路径
                        if (metadata.ContentInfo.TextProperty.EffectTypeInfo.EffectType == ColorfulTextEffectType.TEXTURE)//纹理类型的才特殊处理
                        {
                            var tempTexturePath = metadata.ContentInfo.TextProperty.EffectTypeInfo.TempTexturePath;
                            var texturePath = metadata.ContentInfo.TextProperty.EffectTypeInfo.TexturePath;//后面发布发到外置
                            // A missing texture cache ends this widget's processing, so its fonts
                            // and generic media entry are not collected either.
                            if (!File.Exists(tempTexturePath))//缓存文件不存在就continue，要不就报错
                            {
                                continue;
                            }

                            var FileMd5 = FileManager.GetMD5WithFilePath(tempTexturePath);
                            var name = FileMd5 + Path.GetExtension(tempTexturePath);
                            long fileSize = FileManager.GetFileSizeByFilePath(tempTexturePath);
                            DesUnit unit = new()
                            {
                                FileName = name,
                                Url = tempTexturePath,
                                Md5 = FileMd5,
                                Size = fileSize,
                                Type = MediaTypeEnum.COLORFUL_TEXT.ToString()
                            };
                            duList.Add(unit);
                        }
                    }
                    else if (widgetItem.Type == MediaTypeEnum.ARCH_TEXT.ToString() ||
                    (widgetItem.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && widgetItem.OriginalType == MediaTypeEnum.ARCH_TEXT.ToString()))
                    {//文字类的TexturePath路径直接映射到内置目录，用完删除即可
                     //发生在炫彩文字和字幕
                        var metadata = widgetItem.GetMetadata<RichTextInfo>();
                        if (metadata == null)
                        {
                            NLogHelper.LogInfo(LogModuleType.UI, "Convert container GetMetadata == null");
                            continue;
                        }
                        GetPictureListSource(metadata.PictureListSource, ref duList);
                        // The switching type is re-read from DisplayStyle and is STATIC when
                        // absent. A static text with exactly one picture has its in-animation type
                        // set to 0.
                        metadata.Type = metadata.Content?.DisplayStyle?.Type ?? SwitchingType.STATIC;//补充，如果原来是图片滚动，但是UI侧的代码为SCROLL会导致转协议不一致的问题

                        //补充，静止单页面时，改过来
                        if (metadata.Type == SwitchingType.STATIC && metadata.PictureListSource != null && metadata.PictureListSource.Count == 1)
                        {
                            metadata.PictureListSource[0].InAnimation.Type = 0;
                        }
                    }

                    //收集控件使用的字体
                    WidgetHelper.GetFontsByWidget(fontNames, widgetItem);

                    if (widgetItem.Type == MediaTypeEnum.ANALOG_CLOCK.ToString() || widgetItem.Type == MediaTypeEnum.DIGITAL_CLOCK.ToString())
                    {
                        WidgetHelper.SummerTimeConversion(widgetItem);
                    }

                    //以下类型不发布媒体文件
                    if (widgetItem.Type == MediaTypeEnum.HDMI.ToString()) { continue; }
                    else if (widgetItem.Type == MediaTypeEnum.STREAM_MEDIA.ToString()) { continue; }
                    else if (widgetItem.Type == MediaTypeEnum.HTML.ToString()) { continue; }
                    else if (widgetItem.Type == MediaTypeEnum.SIMPLE_RSS.ToString()) { continue; }
                    else if (widgetItem.Type == MediaTypeEnum.TABLE.ToString()) { continue; }//表格不发媒体
                    else if (widgetItem.Type == MediaTypeEnum.DATABASE.ToString()) { continue; } //数据库暂无特殊处理
                    else if (widgetItem.Type == MediaTypeEnum.VIDEO.ToString()){
                        // Split videos list their segments and skip the original file entry.
                        List<VideoSegment> segList = widgetItem.Segments;
                        if (segList != null && segList.Count > 0)
                        {
                            NLogHelper.LogDebug(LogModuleType.Video,
                                $"VideoSplit TestCase10: Collecting split media files for publish, " +
                                $"widgetUuid={widgetItem.Uuid}, segmentCount={widgetItem.Segments.Count}, " +
                                $"originalVideoSkipped=true");
                            AddVideoSegmentsToDuList(widgetItem, ref duList);
                            continue;
                        }
                    }
                    #region 
                    // Generic entry for any remaining widget with a local source. If DataSource is
                    // null, the entry carries only Type and Size.
                    if (!string.IsNullOrWhiteSpace(widgetItem.OriginalDataSource))
                    {
                        DesUnit unit = new();
                        if (widgetItem.DataSource != null)
                        {
                            unit.FileName = widgetItem.DataSource;
                            unit.Url = widgetItem.OriginalDataSource;
                            if (widgetItem.DataSource.Contains("."))
                            {
                                unit.Md5 = widgetItem.DataSource.Split('.')[0];
                            }
                            else
                            {
                                unit.Md5 = widgetItem.DataSource;
                            }

                            if (unit.Md5 != null && unit.Md5.EndsWith("For1080"))
                            {
                                unit.Md5 = unit.Md5.Replace("For1080", string.Empty);
                            }

                             unit.FileName = widgetItem.DataSource;
                        }
                        unit.Type = widgetItem.Type;
                        unit.Size = GetWidgetMediaFileSize(widgetItem);
                        duList.Add(unit);
                    }
                    #endregion
                }

                //去除重复字体，一个场景多个窗口、多个控件可能使用同一字体
                fontNames = new HashSet<string>(fontNames).ToList();
                foreach (var fontFamily in fontNames)
                {
                    // 优先使用 UI 层已验证的路径（RegisterSystemFonts），应对字体名带空格导致 WPF FontFamily 解析的路径错误
                    string fontPath = CustomFontManager.Instance.DefaultFontInfoList.FirstOrDefault(x => x.FontFamilyName == fontFamily)?.FontPath;
                    if (string.IsNullOrEmpty(fontPath))
                    {
                        fontPath = CustomFontManager.Instance.GetFontPath(fontFamily);
                    }
                    if (!string.IsNullOrEmpty(fontPath) && !string.IsNullOrEmpty(fontPath) && File.Exists(fontPath))
                    {
                        long fileSize = FileManager.GetFileSizeByFilePath(fontPath);
                        DesUnit unit = new()
                        {
                            FileName = Path.GetFileName(fontPath),
                            Name = fontFamily,
                            Url = fontPath,
                            Md5 = "",
                            Size = fileSize,
                            Type = MediaTypeEnum.FONT.ToString()
                        };

                        duList.Add(unit);
                    }
                }
            }
        }

        private static void GetPictureListSource(ObservableCollection<PictureItem> pictureListSource, ref List<DesUnit> duList)
        {
            // Adds each picture whose original file exists, under hash plus extension. Missing
            // files are skipped.
            if (pictureListSource == null) { return; }
            foreach (var img in pictureListSource)
            {
                if (File.Exists(img.OriginalDataSource))
                {
                    string md5 = FileManager.GetMD5WithFilePath(img.OriginalDataSource);
                    string name = md5 + Path.GetExtension(img.OriginalDataSource);
                    long fileSize = FileManager.GetFileSizeByFilePath(img.OriginalDataSource);
                    DesUnit unit = new DesUnit()
                    {
                        FileName = name,
                        Url = img.OriginalDataSource,
                        Md5 = md5,
                        Size = fileSize,
                        Type = MediaTypeEnum.PICTURE.ToString()
                    };
                    duList.Add(unit);
                }
            }
        }
        #endregion

        #region private 方法
        private string ConvertDateTimeToTPlayer(DateTime someTime)
        {
            // Writes the date fields as they are and appends a fixed Z+08:00 suffix. Month, day
            // and time parts are padded to two digits, so 9:07:02 becomes 09:07:02; the year is
            // not padded.
            return $"{someTime.Year}-{someTime.Month.ToString().PadLeft(2, '0')}-{someTime.Day.ToString().PadLeft(2, '0')}T{someTime.Hour.ToString().PadLeft(2, '0')}:{someTime.Minute.ToString().PadLeft(2, '0')}:{someTime.Second.ToString().PadLeft(2, '0')}Z+08:00";
        }

        /// <summary>
        /// 根据控件类型，更新控件内部的 剩余持续时间（转换成实际需要下发的剩余持续时间）
        /// </summary>
        /// <param name="item"></param>
        private static void UpdateRemainDuration(WidgetData item)
        {
            // Tables: 1000 or more is read as milliseconds and divided using integer division, so
            // 2500 gives 2 and 999 stays 999. Rich text: 100 or less is read as seconds and
            // multiplied, so 5 gives 5000 and 150 stays 150.
            if (item.Type == MediaTypeEnum.TABLE.ToString())
            {
                TableInfo tableInfo = new();
                // Metadata that is not yet typed is re-read from its text form. It is written back
                // to the widget only when a conversion happened.
                if (item.Metadata is not TableInfo)
                {
                    // Metadata 不是 TableInfo 类型时，反序列化转换
                    tableInfo = iJsonConvert.DeserializeObject<TableInfo>(item.Metadata.ToString());
                }
                else
                {
                    tableInfo = (TableInfo)item.Metadata;
                }
                if (tableInfo?.Content?.DisplayStyle?.PageSwitchAttributes != null)
                {
                    var originalRemainDuration = tableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;
                    if (tableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration >= 1000)
                    {
                        tableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = tableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration / 1000;
                        item.Metadata = tableInfo;
                        NLogHelper.LogDebug(LogModuleType.UI, $"表格窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长单位转换：{originalRemainDuration}毫秒 -> {tableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒，媒体播放时长: {item.Duration}毫秒", "UpdateRemainDuration");
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.UI, $"表格窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长: {tableInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}秒（无需转换），媒体播放时长: {item.Duration}毫秒", "UpdateRemainDuration");
                    }
                }
            }
            else if (item.Type == MediaTypeEnum.ARCH_TEXT.ToString())
            {
                RichTextInfo richTextInfo = new();
                if (item.Metadata is not RichTextInfo)
                {
                    // Metadata 不是 RichTextInfo 类型时，反序列化转换
                    richTextInfo = iJsonConvert.DeserializeObject<RichTextInfo>(item.Metadata.ToString());
                }
                else
                {
                    richTextInfo = (RichTextInfo)item.Metadata;
                }
                if (richTextInfo?.Content?.DisplayStyle?.PageSwitchAttributes != null)
                {

                    var originalRemainDuration = richTextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;
                    if (richTextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration <= 100)
                    {
                        // 秒转毫秒
                        richTextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = richTextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration * 1000;
                        item.Metadata = richTextInfo;
                        NLogHelper.LogDebug(LogModuleType.UI, $"文本窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长单位转换：{originalRemainDuration}秒 -> {richTextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}毫秒，媒体播放时长: {item.Duration}毫秒", "UpdateRemainDuration");
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.UI, $"文本窗口 {item.Name} (UUID: {item.Uuid}) 每页播放时长: {richTextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration}毫秒（无需转换），媒体播放时长: {item.Duration}毫秒", "UpdateRemainDuration");
                    }
                }
            }

        }

        /// <summary>
        /// 控件数据转换为WidgetContainerData
        /// </summary>
        /// <param name="playListData"></param>
        /// <param name="WCitem"></param>
        /// <param name="WidgetIndex"></param>
        /// <param name="sceneItem"></param>
        /// <param name="wcm"></param>
        /// <returns></returns>
        private int ConvertContainerDataToNewContainer(PlayListData playListData, WidgetContainerData WCitem, int WidgetIndex, SceneData sceneItem, WidgetContainerData wcm, DeviceModel deviceModel, bool isExport = false)
        {
            // Moves the original container's widgets into wcm, giving each a fresh id from the
            // counter, and returns the next free value.
            foreach (WidgetData item in WCitem.Contents.Widgets)
            {
                item.Id = WidgetIndex++;

                if (item.BackgroundColor == null)
                {
                    item.BackgroundColor = "#00000000";
                }
                // One above the container, so the widget draws over it.
                item.ZOrder = WCitem.ZOrder + 1;//控件绘制的时候，将z值+1
                item.Enable = true;
                item.BackgroundDrawable = "";
                item.BackgroundMusic = "";

                // 根据板卡能力，判断容器比例是否锁定
                // 当 IsSupportAspectRatioLockCapability 为 false 时（一代卡），强制解除容器比例锁定，改为全屏显示（FULL）
                // 1. 旧板卡（一代卡）：解除容器比例锁定
                // 2. 受限媒体类型（IMAGE、VIDEO、GIF）：解除容器比例锁定
                // 3. 无边视频机：即使二代卡，也要求强制撑满
                bool isLockAspectRatio = item.Border?.AspectRatio?.IsLocked == true;

                bool isRestrictedMediaType = Enum.TryParse<MediaTypeEnum>(item.Type, out var mediaType) &&
                                             (mediaType == MediaTypeEnum.PICTURE ||
                                              mediaType == MediaTypeEnum.VIDEO ||
                                              mediaType == MediaTypeEnum.GIF);
  
                // For pictures, videos and GIFs, the lock survives only on a device that reports
                // the capability and only in a non-JT program. A locked PICTURE on a device
                // without the capability becomes FULL. Other types keep their lock flag but always
                // display FULL.
                bool isSupportAspectRatioLockCapability = deviceModel?.SFConfig?.ConfigInfo?.IsSupportAspectRatioLockCapability == true;
                // 无边视频机即使二代卡，也要求强制撑满
                if ((playListData.ProgramType.IsJtProgram() || !isSupportAspectRatioLockCapability) && isRestrictedMediaType)
                {
                    // 控件/窗口容器的比例是否锁定
                    isLockAspectRatio = false;
                }

                // Layout and Border are replaced after the lock was read from the old Border. The
                // widget fills its container, and the container carries the position.
                item.Layout = new Layout();
                item.Layout.Setxyzwh("0%", "0%", "100%", "100%");
                item.Border = new Border()
                {
                    Name = "border",
                    BorderThickness = "0px,0px,0px,0px",
                    CornerRadius = "2%",
                    BackgroundColor = "#FF000000",
                    Effects = new ScrollEffect()
                    {
                        MoveType = MoveType.CLOCK_WISE,
                        Speed = 3
                    },
                    Style = 0
                };

                item.Border.AspectRatio.IsLocked = isLockAspectRatio;

                // 显示比例
                // 支持按比例显示（锁定原比例）的媒体类型只有「图片、动图和视频控件」，
                // 其他媒体类型只适合下发「占满」类型。
                if (isRestrictedMediaType)
                {
                    item.DisplayRatio = isLockAspectRatio ? DisplayRatioEnum.ORIGINAL_SIZE.ToString() : DisplayRatioEnum.FULL.ToString();
                }
                else
                {
                    item.DisplayRatio = DisplayRatioEnum.FULL.ToString();
                }

                item.OutAnimation = new OutAnimation()
                {
                    type = 0,
                    duration = 1000
                };

                item.Constraints = new List<Constraints>
                {
                    new Constraints
                    {
                        StartTime = "1970-01-01T00:00:00Z+8:00",
                        EndTime = "4012-01-01T23:59:59Z+8:00",
                        Cron = new List<string>(){ "0 0 0 ? * 1,2,3,4,5,6,7"}
                    }
                };
                
                // Metadata is refreshed from the source playlist's loose widget with the same
                // Uuid, if there is one, and then converted.
                if (item.Metadata != null)
                {
                    foreach (var scene in playListData.SceneItems)
                    {
                        foreach (var PPL_item in scene.Page.Widgets)
                        {
                            if (PPL_item.Uuid == item.Uuid)
                            {
                                item.Metadata = PPL_item.Metadata;
                            }
                        }
                    }
                    item.Metadata = ConvertMetadata (item,isExport);
                    sceneItem.Thumbpath = null;
                }

                // A folded container hands its fold to each of its widgets and loses its border.
                if (WCitem.Fold != null)
                {
                    item.Fold = WCitem.Fold;
                    wcm.Border = null;
                }
                wcm.Contents.Widgets.Add(item);
            }
            return WidgetIndex;
        }

        /// <summary>
        /// 转换控件
        /// </summary>
        /// <param name="WidgetData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private WidgetContainerData ConvertWidgetContainerData(WidgetData item, double width, double height, bool isLongScreen, FoldModel tempFM, bool isExport, ref int WidgetContainerIndex, ref int WidgetIndex)
        {
            // Wraps one widget in a new child container (PCType 0) whose layout is the widget's
            // position in percent. The widget then fills that container.
            item.Id = WidgetIndex++;
            Layout layout = new Layout();
            layout.screenWidth = width;
            layout.screenHeight = height;
            double x = LayoutValueToPixels(item.Layout.x, width);
            double y = LayoutValueToPixels(item.Layout.y, height);
            double w = LayoutValueToPixels(item.Layout.width, width);
            double h = LayoutValueToPixels(item.Layout.height, height);

            //解决：长屏的LayoutConvert计算问题，长屏处理控件没有按长屏处理的问题
            if (isLongScreen)
            {
                // A widget that crosses a screen boundary gets a full-screen container.
                if (IsCrossLine(tempFM, item))
                {
                    layout.Setxyzwh("0%", "0%", "100%", "100%");
                }
                else
                {
                    // Horizontal folding maps each screen-width strip onto a band of height/Count.
                    // At 1920x1080 with Count 2, x 2100 and y 100 give x 180 (9.375%) and y 100 +
                    // 540 = 640 (about 59.26%).
                    if (tempFM.Orientation == "HORIZONTAL")
                    {
                        //横屏常用，640 1920 竖着铺
                        var tempx = x % width; // 可能为：150   40  180  693
                        var n = (int)(x / width); //为 0.xx  1.xx  ...
                        var startHeight = height / tempFM.Count * n;//起始点进行横纵转换
                        layout.Setxyzwh(
                            x: $"{tempx / width * 100}%",
                            y: $"{(y + startHeight) / height * 100}%",
                            width: $"{(w) / width * 100}%",
                            height: $"{(h) / height * 100}%");
                    }
                    else
                    {
                        //竖屏细长
                        var tempy = y % height; // 可能为：150   40  180  693
                        // Vertical folding mirrors this: each screen-height strip moves right by
                        // width/Count per strip.
                        var n = (int)(y / height); //为 0.xx  1.xx  ...
                        var startWidth = width / tempFM.Count * n; //起始点进行横纵转换
                        layout.Setxyzwh(
                            x: $"{(x + startWidth) / width * 100}% ",
                            y: $"{tempy / height * 100}%",
                            width: $"{(w) / width * 100}%",
                            height: $"{(h) / height * 100}%");
                    }
                }
            }
            else
            {
                layout.Setxyzwh(
                                    x: $"{(x) / width * 100}%",
                                    y: $"{(y) / height * 100}%",
                                    width: $"{(w) / width * 100}%",
                                    height: $"{(h) / height * 100}%");
            }

            WidgetContainerData wcm = new WidgetContainerData()
            {
                Id = WidgetContainerIndex++,
                PCType = 0,// 子类
                PickPolicy = "ORDER",
                Name = item.Name,
                Layout = layout,
                Enable = true,
                ZOrder = item.ZOrder,
            };
            wcm.Contents = new Contents()
            {
                Widgets = new ObservableCollection<WidgetData>() { item }
            };
            //补充窗口的音乐、背景
            wcm.AudioGroup = item.AudioGroup;
            wcm.Border = new Border()
            {
                Name = "border",
                BorderThickness = "0px,0px,0px,0px",
                CornerRadius = "2%",
                BackgroundColor = "#FF000000",
                Effects = new ScrollEffect()
                {
                    MoveType = MoveType.CLOCK_WISE,
                    Speed = 3
                },
                Style = 0
            };
            // Copied before the widget's Border is replaced further down. The new widget border
            // keeps its default aspect settings.
            wcm.Border.AspectRatio.IsLocked = item.Border.AspectRatio.IsLocked;
            wcm.Border.AspectRatio.Type = item.Border.AspectRatio.Type;

            //设置的控件补充系列属性
            if (item.BackgroundColor == null)
            {
                item.BackgroundColor = "#00000000";
            }
            item.Enable = true;
            item.BackgroundDrawable = "";
            item.BackgroundMusic = "";

            // 判断容器比例是否锁定
            bool isLockAspectRatio = item.Border?.AspectRatio?.IsLocked == true;

 
            // 受限媒体类型检查：图片、视频、动图
            bool isRestrictedMediaType = Enum.TryParse<MediaTypeEnum>(item.Type, out var mediaType) &&
                                         (mediaType == MediaTypeEnum.PICTURE ||
                                          mediaType == MediaTypeEnum.VIDEO ||
                                          mediaType == MediaTypeEnum.GIF);

            // 支持按比例显示（锁定原比例）的媒体类型有 「图片、动图和视频」
            // 其他媒体类型只适合下发 占满 类型
            if (isRestrictedMediaType)
            {
                // Here only the widget's own lock decides ORIGINAL_SIZE. The device-capability and
                // JT checks of ConvertContainerDataToNewContainer are not applied.
                item.DisplayRatio = isLockAspectRatio ? DisplayRatioEnum.ORIGINAL_SIZE.ToString() : DisplayRatioEnum.FULL.ToString();
            }
            else
            {
                item.DisplayRatio = DisplayRatioEnum.FULL.ToString();
            }

            item.Layout = new Layout();
            item.Layout.Setxyzwh("0%", "0%", "100%", "100%");
            item.Border = new Border()
            {
                Name = "border",
                BorderThickness = "0px,0px,0px,0px",
                CornerRadius = "2%",
                BackgroundColor = "#FF000000",
                Effects = new ScrollEffect()
                {
                    MoveType = MoveType.CLOCK_WISE,
                    Speed = 3
                },
                Style = 0
            };
            item.OutAnimation = new OutAnimation()
            {
                type = 0,
                duration = 1000
            };

            // 约束条件不能为空，否则节目播不出来
            item.Constraints = new List<Constraints>
            {
                new Constraints
                {
                    StartTime = "1970-01-01T00:00:00Z+8:00",
                    EndTime = "4012-01-01T23:59:59Z+8:00",
                    Cron = new List<string>(){ "0 0 0 ? * 1,2,3,4,5,6,7"}
                }
            };

            return wcm;
        }


        private FoldModel GetLongScreenFoldModel(PlayListData data, DeviceModel deviceModel)
        {
            // A single horizontal fold the size of the program canvas, with the device display
            // size as the real size. It is used only after IsLongScreenProgram has found a device.
            return new FoldModel()
            {
                Count = 1,
                Orientation = "HORIZONTAL",
                FoldWidth = (int)data.Width,
                FoldHeight = (int)data.Height,
                RealWidth = deviceModel.DisplayWidth,
                RealHeight = deviceModel.DisplayHeight
            };
        }

        private bool IsCrossLine(FoldModel foldModel, WidgetData data)
        {
            // Tests each fold boundary, at i × RealWidth when horizontal or i × RealHeight
            // otherwise. A widget crosses when it starts before a boundary and ends after it. With
            // RealWidth 1920 and Count 2, x 1800 with w 300 crosses 1920, while x 1920 with w 300
            // only touches it.
            double x = LayoutValueToPixels(data.Layout.x, foldModel.FoldWidth);
            double y = LayoutValueToPixels(data.Layout.y, foldModel.FoldHeight);
            double w = LayoutValueToPixels(data.Layout.width, foldModel.FoldWidth);
            double h = LayoutValueToPixels(data.Layout.height, foldModel.FoldHeight);

            for (int i = 0; i < foldModel.Count; i++)
            {
                double splitX = foldModel.Orientation == "HORIZONTAL" ? i * foldModel.RealWidth : 0;
                double splitY = foldModel.Orientation == "HORIZONTAL" ? 0 : i * foldModel.RealHeight;
                if (x < splitX && x + w > splitX || y < splitY && y + h > splitY)
                {
                    return true;
                }
            }
            return false;
        }

        private void ConvertToFoldWidget(FoldModel model, WidgetData rawData)
        {
            //左上角坐标
            int x = (int)Math.Round(LayoutValueToPixels(rawData.Layout.x, model.FoldWidth));
            int y = (int)Math.Round(LayoutValueToPixels(rawData.Layout.y, model.FoldHeight));
            //大小
            int w = (int)Math.Round(LayoutValueToPixels(rawData.Layout.width, model.FoldWidth));
            int h = (int)Math.Round(LayoutValueToPixels(rawData.Layout.height, model.FoldHeight));

            //获取起始屏和终止屏
            int count = 0;//理论上是要包含多少个设备，如包含1.xx和2.xx个设备，count=2
            int startIndex = 0;//起始屏的ID
            if (model.Orientation == "HORIZONTAL")
            {
                // Horizontal example, RealWidth 1920: x 1800 with w 300 gives startIndex 0 and
                // count 2100/1920 − 0 + 1 = 2. A widget that ends exactly on a boundary, such as x
                // 0 with w 1920, first gets 2, and the remainder check lowers it to 1. A negative
                // x such as −100 gives startIndex 0.
                startIndex = x / model.RealWidth;
                count = (w + x) / model.RealWidth - (x / model.RealWidth) + 1;
                if ((w + x) % model.RealWidth == 0)
                {
                    count--;
                }
            }
            else
            {
                startIndex = y / model.RealHeight;
                count = (h + y) / model.RealHeight - (y / model.RealHeight) + 1;
                if ((h + y) % model.RealHeight == 0)
                {
                    count--;
                }
            }
            FoldModel newFoldModel = new FoldModel
            {
                Count = count,
                Enable = true,//控件内的开关
                Orientation = model.Orientation,
                RealHeight = model.RealHeight,
                RealWidth = model.RealWidth,
                Uuid = rawData.Uuid.ToString(),
            };

            // Each piece is the part of the widget on one screen. The first piece runs from x to
            // the screen edge, the last from 0 to the widget's end, and middle pieces cover a full
            // screen. In the example: (1800, w 120), then (0, w 180), each moved down by
            // RealHeight/Count per screen index.
            for (int i = startIndex; i < count + startIndex; i++)
            {
                LayoutBase _sourceRect = new LayoutBase();
                if (model.Orientation == "HORIZONTAL")
                {
                    if (i == startIndex)
                    {
                        _sourceRect.X = x - i * model.RealWidth;//横坐标为真实像素值
                        _sourceRect.Height = h;
                        _sourceRect.Width = model.RealWidth - _sourceRect.X;
                        _sourceRect.Y = y + (i * model.RealHeight / model.Count);//纵坐标为模拟器像素值
                    }
                    else if (i == startIndex + count - 1)
                    {
                        _sourceRect.X = 0;
                        _sourceRect.Height = h;
                        _sourceRect.Width = w + x - model.RealWidth * i;
                        _sourceRect.Y = (model.RealHeight / model.Count) * i + y;
                    }
                    else
                    {
                        _sourceRect.X = 0;
                        _sourceRect.Height = h;
                        _sourceRect.Width = model.RealWidth;
                        _sourceRect.Y = (model.RealHeight / model.Count) * i + y;
                    }
                }
                else
                {
                    if (i == startIndex)
                    {
                        _sourceRect.Y = y - i * model.RealHeight;
                        _sourceRect.Width = w;
                        _sourceRect.Height = model.RealHeight - _sourceRect.Y;
                        _sourceRect.X = x + (i * model.RealWidth / model.Count);
                    }
                    else if (i == startIndex + count - 1)
                    {
                        _sourceRect.Y = 0;
                        _sourceRect.Width = w;
                        _sourceRect.Height = h + y - model.RealHeight * i;
                        _sourceRect.X = (model.RealWidth / model.Count) * i + x;
                    }
                    else
                    {
                        _sourceRect.Y = 0;
                        _sourceRect.Width = w;
                        _sourceRect.Height = model.RealHeight;
                        _sourceRect.X = (model.RealWidth / model.Count) * i + x;
                    }
                }
                newFoldModel.LayoutItems.Add(_sourceRect);
            }
            rawData.Fold = newFoldModel;
        }

        /// <summary>
        /// Converts integer pixel layouts between the unfolded strip and the folded screens; x and
        /// y must be integer strings. Horizontal, with RealWidth 1920, RealHeight 1080 and Count 2:
        /// outward, x 2100 and y 100 give x 180 and y 540 + 100 = 640; inward, x 180 and y 640 give
        /// x 1920 + 180 = 2100 and y 640 mod 540 = 100.
        /// </summary>
        private void LayoutConvert(FoldModel tempFM, Layout layout, bool isout = true)
        {
            if (tempFM != null)
            {
                int tempX = 0, tempY = 0;
                switch (tempFM.Orientation)
                {
                    case "VERTICAL":
                        if (isout)
                        {
                            tempX = (System.Convert.ToInt32(layout.y) / tempFM.RealHeight) * (tempFM.RealWidth / tempFM.Count)
                          + System.Convert.ToInt32(layout.x);
                            tempY = System.Convert.ToInt32(layout.y) % tempFM.RealHeight;
                        }
                        else
                        {
                            tempX = System.Convert.ToInt32(layout.x) % (tempFM.RealWidth / tempFM.Count);
                            tempY = System.Convert.ToInt32(layout.x) / (tempFM.RealWidth / tempFM.Count) * tempFM.RealHeight
                           + System.Convert.ToInt32(layout.y);
                        }
                        break;
                    case "HORIZONTAL":
                        if (isout)
                        {
                            tempX = System.Convert.ToInt32(layout.x) % tempFM.RealWidth;
                            tempY = (System.Convert.ToInt32(layout.x) / tempFM.RealWidth) * (tempFM.RealHeight / tempFM.Count)
                           + System.Convert.ToInt32(layout.y);
                        }
                        else
                        {
                            tempX = System.Convert.ToInt32(layout.y) / (tempFM.RealHeight / tempFM.Count) * tempFM.RealWidth
                           + System.Convert.ToInt32(layout.x);
                            tempY = System.Convert.ToInt32(layout.y) % (tempFM.RealHeight / tempFM.Count);
                        }
                        break;
                    default:
                        break;
                }

                layout.x = tempX.ToString();
                layout.y = tempY.ToString();
            }
        }

        private void CorrectConstraints(List<Constraints> list)
        {
            // Only list[0]'s flag is read; unset counts as false. When it is false, both ends keep
            // only their time of day and are moved onto the fixed start and end dates used
            // throughout this file.
            bool? isAllday = list[0].isNotForever;
            if (isAllday != true)
            {
                // The time of day is whatever lies between T and Z. For example, T08:30:00Z+08:00
                // keeps 08:30:00 and is moved onto the fixed start date.
                string startTime = list[0].StartTime.Split('T')[1].Split('Z')[0];
                string endTime = list[0].EndTime.Split('T')[1].Split('Z')[0];
                list[0].StartTime = "1970-01-01T" + startTime + "Z+08:00";
                list[0].EndTime = "4012-01-01T" + endTime + "Z+08:00";
            }

            // An end time of 23:59 with any seconds is pushed to 23:59:59, so 23:59:30 becomes
            // 23:59:59. An end time that already contains 24:00:00 is left untouched.
            if (!list[0].EndTime.Contains("24:00:00"))
            {
                DateTime cc = DateTimeHelper.GetTimeFromString(list[0].EndTime);
                if (cc.Hour == 23 && cc.Minute == 59)
                {
                    cc = cc.AddSeconds(59 - cc.Second);
                }
                list[0].EndTime = DateTimeHelper.GetDateTime(cc);
            }

            // Later entries keep their own time of day, from the T onward, but take entry 0's
            // dates.
            string startDatePart = list[0].StartTime.Split('T')[0];
            string endDatePart = list[0].EndTime.Split('T')[0];

            for (int i = 1; i < list.Count; i++)
            {
                string startTimePart = list[i].StartTime.Substring(list[i].StartTime.IndexOf('T'));
                string endTimePart = list[i].EndTime.Substring(list[i].EndTime.IndexOf('T'));
                list[i].StartTime = startDatePart + startTimePart;
                list[i].EndTime = endDatePart + endTimePart;
            }

            // isNotForever is cleared on every entry, so it is left out when serialized with nulls
            // ignored.
            foreach (var item in list)
            {
                isAllday = null;
                item.isNotForever = null;
            }
        }

        /// <summary>
        /// 转换播放单
        /// </summary>
        /// <param name="PlayRelations"></param>
        /// <param name="PlaySolutions"></param>
        /// <param name="Playlists"></param>
        /// <param name="ScheduleConstraints"></param>
        /// <param name="Resources"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public Planlist ConvertPlanlist(List<PlaySolutionRelation> PlayRelations, List<PlaysolutionData> PlaySolutions, List<PlayListData> Playlists, List<ScheduleConstraints> ScheduleConstraints, List<AudioListData> audioDataList, List<DesUnit> Resources, string name, List<brireria.Core.Device.Model.Publish.FileInfo> pageThumbnailList)
        {
            // Serializes each part through PublishContractResolver with nulls ignored, and stores
            // the text with its MD5 as a DesUnit. File names are each object's Name plus .json,
            // giving play_solution.json and schedule_constraint(0).json as the relations name
            // them; playlists use playlist{Id}.json instead.
            Planlist pl = new();

            pl.Source = new()
            {
                platform = 2,
                type = 1
            };
            pl.Name = name;
            JsonSerializerSettings settings = new()
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new PublishContractResolver()
            };

            foreach (var item in PlayRelations)
            {
                string text = JsonConvert.SerializeObject(item, Formatting.Indented, settings);

                DesUnit unit = new DesUnit()
                {
                    FileName = item.Name + ".json",
                    Md5 = FileManager.GetMD5WithString(text),
                    Protocol = text,
                };
                pl.PlayRelations.Add(unit);
            }

            foreach (var item in PlaySolutions)
            {
                string jsonstr = JsonConvert.SerializeObject(item, Formatting.Indented, settings);

                DesUnit unit = new DesUnit()
                {
                    FileName = item.Name + ".json",
                    Md5 = FileManager.GetMD5WithString(jsonstr),
                    Protocol = jsonstr
                };

                pl.PlaySolutions.Add(unit);
            }

            foreach (var item in Playlists)
            {
                string jsonstr = JsonConvert.SerializeObject(item, Formatting.Indented, settings);

                DesUnit unit = new DesUnit()
                {
                    FileName = $"playlist{item.Id}.json",
                    Md5 = FileManager.GetMD5WithString(jsonstr),
                    Protocol = jsonstr
                };

                pl.Playlists.Add(unit);
            }

            foreach (var item in ScheduleConstraints)
            {
                
                string jsonstr = JsonConvert.SerializeObject(item, Formatting.Indented, settings);

                DesUnit unit = new DesUnit()
                {
                    FileName = item.Name + ".json",
                    Md5 = FileManager.GetMD5WithString(jsonstr),
                    Protocol = jsonstr
                };

                pl.ScheduleConstraints.Add(unit);
            }

            foreach (var item in audioDataList)
            {
                
                string jsonstr = JsonConvert.SerializeObject(item, Formatting.Indented, settings);
               
                // An audio list without a group name gets an empty file name.
                DesUnit unit = new DesUnit()
                {
                    FileName = item.AudioGroup ?? "",
                    Md5 = FileManager.GetMD5WithString(jsonstr),
                    Protocol = jsonstr,
                };
                pl.Audiolists.Add(unit);
            }

            // The resource list is stored by reference, not copied, so it is the same list the
            // caller filled.
            pl.Resources = Resources;
            foreach (var item in pageThumbnailList)
            {
                // Thumbnails carry only name and hash. The entries with local paths stay in
                // pageThumbnailList for the caller.
                pl.Thumbnails.Add(new Thumbnail() { FileName = item.Name, Md5 = item.MD5 });
            }


            return pl;
        }

        // ==================== AI水印 ====================

        /// <summary>
        /// 【AI水印调试】快照每个媒体控件的AiGenerated状态，用以在转换过程结束后还原。
        ///
        /// 转换流程（ConvertPlaylist）会通过JSON序列化/反序列化深拷贝原始播放单，
        /// 使用Uuid作为键做快照而非按列表下标，因为序列化往返可能改变容器内控件的列表顺序。
        /// AI水印窗口（名为ai-watermark-window）不参与快照。
        /// </summary>
        private static Dictionary<Guid, bool> SnapshotAiGeneratedFlags(PlayListData playListData)
        {
            // Keys are widget Uuids, and a Uuid seen twice keeps the later value. All loose page
            // widgets are recorded; inside containers, the overlay widget named
            // ai-watermark-window is skipped.
            var snapshot = new Dictionary<Guid, bool>();
            if (playListData?.SceneItems == null) return snapshot;

            foreach (var sc in playListData.SceneItems)
            {
                if (sc.Page == null) continue;
                if (sc.Page.Widgets != null)
                {
                    foreach (var w in sc.Page.Widgets)
                    {
                        if (w == null) continue;
                        snapshot[w.Uuid] = w.AiGenerated;
                    }
                }
                if (sc.Page.WidgetContainers != null)
                {
                    foreach (var wc in sc.Page.WidgetContainers)
                    {
                        if (wc.Contents?.Widgets == null) continue;
                        foreach (var w in wc.Contents.Widgets)
                        {
                            if (w == null) continue;
                            if (w.Name == "ai-watermark-window") continue;
                            snapshot[w.Uuid] = w.AiGenerated;
                        }
                    }
                }
            }

            return snapshot;
        }

        /// <summary>
        /// 【AI水印调试】根据快照（Uuid -> 原始AiGenerated）还原副本中媒体控件的AiGenerated状态。
        /// 水印窗口（ai-watermark-window）保持不变；快照未命中的控件保持原值。
        /// </summary>
        private static void RestoreAiGeneratedFlags(PlayListData playListData, Dictionary<Guid, bool> aiGeneratedByUuid)
        {
            // Does nothing for an empty snapshot. Widgets whose Uuid is not in the snapshot keep
            // their current value.
            if (playListData?.SceneItems == null || aiGeneratedByUuid.Count == 0) return;

            foreach (var sc in playListData.SceneItems)
            {
                if (sc.Page == null) continue;
                if (sc.Page.Widgets != null)
                {
                    foreach (var w in sc.Page.Widgets)
                    {
                        if (w == null) continue;
                        if (aiGeneratedByUuid.TryGetValue(w.Uuid, out var original))
                        {
                            w.AiGenerated = original;
                        }
                    }
                }
                if (sc.Page.WidgetContainers != null)
                {
                    foreach (var wc in sc.Page.WidgetContainers)
                    {
                        if (wc.Contents?.Widgets == null) continue;
                        foreach (var w in wc.Contents.Widgets)
                        {
                            if (w == null) continue;
                            if (w.Name == "ai-watermark-window") continue;
                            if (aiGeneratedByUuid.TryGetValue(w.Uuid, out var original))
                            {
                                w.AiGenerated = original;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 【AI水印规划】遍历当前节目的所有控件，凡是 AiGenerated==true 的控件，
        /// 就在它们所在的场景页面末尾注入一个「置顶图片窗口」。
        /// </summary>
        /// <param name="playListData">播放单数据</param>
        /// <param name="deviceModel">设备信息（用于读取设备支持的水印功能）</param>
        /// <param name="mediaList">媒体资源列表（未用，预留推流绑定）</param>
        /// <returns>是否至少为一个场景注入了水印窗口</returns>
        private static bool InjectAiWatermarkOverlay(
            PlayListData playListData,
            DeviceModel deviceModel,
            ref List<DesUnit> mediaList)
        {
            // The checks run in order: missing input, global switch off, JT device, then device
            // with protocol watermark. Any of them returns false with nothing added.
            if (playListData == null || deviceModel == null) return false;

            // 全局开关走 CommonAppConfig
            if (!Config.CommonAppConfig.AiWatermarkEnabled) return false;

            // JT设备走独立的发布流程，不注入置顶图片窗口
            if (deviceModel.IsJtDevice())
            {
                Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Publish,
                    "【AI水印】JT设备跳过置顶图片窗口注入 device=" + deviceModel.Sn);
                return false;
            }

            // 设备支持协议水印时，不再注入置顶图片窗口
            if (deviceModel.SFConfig?.ConfigInfo?.PlayManager?.AiWaterMark == true)
            {
                Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Publish,
                    "【AI水印】设备支持协议水印，跳过置顶图片窗口 device=" + deviceModel.Sn);
                return false;
            }

            Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Publish,
                $"【AI水印】开始注入置顶图片窗口 program={playListData.Name} canvas={playListData.Width}x{playListData.Height}");

            var injected = false;

            int watermarkPosition = Config.CommonAppConfig.AiWatermarkPosition;

            // SceneItems must not be null once the checks have passed.
            foreach (var scene in playListData.SceneItems)
            {
                var page = scene.Page;
                // 统计当前场景内所有 AI 生成的媒体控件数量
                var aiCount = page?.WidgetContainers?
                    .SelectMany(c => c.Contents?.Widgets ?? Enumerable.Empty<WidgetData>())
                    .Count(w => w.AiGenerated) ?? 0;

                // Only widgets inside containers are counted; loose page widgets do not trigger an
                // overlay.
                if (aiCount == 0)
                {
                    Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Publish,
                        $"【AI水印】场景{scene.Name}无AI素材，跳过");
                    continue;
                }

                Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Publish,
                    $"【AI水印】场景{scene.Name}检测到{aiCount}个AI素材，准备注入置顶图片窗口");

                // 取内置 PNG 路径
                var imagePath = AiWatermarkImageGenerator.GetWatermarkIconPath();
                // A scene is skipped without an overlay when the icon path, the layout or the file
                // hash is unavailable.
                if (string.IsNullOrEmpty(imagePath)) continue;

                // 计算窗口布局（保持原分辨率，不缩放）
                var layout = AiWatermarkImageGenerator.CreateOverlayLayout(
                    (int)playListData.Width,
                    (int)playListData.Height,
                    watermarkPosition);
                if (layout == null) continue;

                var md5 = FileManager.GetMD5WithFilePath(imagePath);
                if (md5 == null) continue;
                var newName = md5 + Path.GetExtension(imagePath);
                var fileSize = FileManager.GetFileSizeByFilePath(imagePath);

                var page2 = scene.Page;
                // Any scene that gets here has at least one container, since it holds an AI
                // widget, so Max always has input. Example: containers at ZOrder 1, 3 and 7 put
                // the overlay at 8.
                var overlayZOrder = (page2 == null ? 0 : page2.WidgetContainers.Max(c => c.ZOrder)) + 1;

                // 创建置顶图片窗口——只含一个PICTURE控件
                var widget = new WidgetData
                {
                    Uuid = Guid.NewGuid(),
                    Name = "ai-watermark-window",

                    Type = MediaTypeEnum.PICTURE.ToString(),
                    OriginalType = MediaTypeEnum.PICTURE.ToString(),
                    AiGenerated = false,
                    ZOrder = overlayZOrder,
                    Enable = true,
                    Duration = 1000,          // 持续1秒
                    RepeatCount = 1,          // 播放1次
                    DisplayRatio = "ORIGINAL_SIZE",       // 原比例，不拉伸
                    BackgroundColor = "#00000000",    // 透明底
                    // 发布时必须把 DataSource 设为源文件名，否则固件侧找不到图片文件
                    OriginalDataSource = imagePath, // 源文件完整路径
                    FileSize = fileSize,
                    Layout = AiWatermarkImageGenerator.CloneLayout(layout),
                    DataSource = newName, // 下发文件名
                };

                // The overlay widget is marked as not AI-generated, so it does not count toward
                // aiCount on later scans.
                widget.Constraints = new List<Constraints>
                {
                    new Constraints
                    {
                        StartTime = "1970-01-01T00:00:00Z+8:00",
                        EndTime = "4012-01-01T23:59:59Z+8:00",
                        Cron = new List<string>() { "0 0 0 ? * 1,2,3,4,5,6,7" }
                    }
                };

                // 封装到独立的容器（置顶图片窗口必须独立窗口才能置顶）
                var wc = new WidgetContainerData
                {
                    Uuid = Guid.NewGuid(),
                    Name = "ai-watermark-window",
                    ZOrder = overlayZOrder,
                    PCType = 1, // 标识为容器盒子
                    Contents = new Contents
                    {
                        Widgets = new ObservableCollection<WidgetData> { widget }
                    },
                    Layout = AiWatermarkImageGenerator.CloneLayout(layout),
                };

                // 将水印窗口追加到本场景末尾（最后绘制 = 最顶层）
                scene.Page?.WidgetContainers.Add(wc);

                Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Publish,
                    $"【AI水印】场景{scene.Name}注入置顶图片窗口 pos={watermarkPosition} image={imagePath}");
                injected = true;
            }

            return injected;
        }

        /// <summary>
        /// 设置播放单的AI水印配置，供协议转换时读取。
        /// 设备支持协议水印时，visible=true，设备侧独立绘制水印；
        /// 不支持时，visible=false，设备侧跳过水印。
        /// </summary>
        public static void SetAiWaterMarkConfig(Planlist planlist, DeviceModel deviceModel, bool isExport, bool isPreview = false)
        {
            // Leaves AiWaterMark null when the plan is null, the global switch is off or the
            // device is JT. Otherwise Visible is false in preview, and true on export or on a
            // device that reports protocol watermark support. Publishing to a device without that
            // support gives false.
            if (planlist == null) return;

            // 全局开关走 CommonAppConfig
            if (!Config.CommonAppConfig.AiWatermarkEnabled)
            {
                return;
            }

            // JT设备不在通用协议层设置aiWaterMark。
            if (deviceModel?.IsJtDevice() == true)
            {
                return;
            }

            var visible = !isPreview && (deviceModel?.SFConfig?.ConfigInfo?.PlayManager?.AiWaterMark == true || isExport);


            planlist.AiWaterMark = new AiWaterMarkConfig
            {
                Position = Config.CommonAppConfig.AiWatermarkPosition,
                Visible = visible,
            };

            Brireria.Base.Log.NLogHelper.LogDebug(Brireria.Base.Log.LogModuleType.Publish,
                $"【AI水印】协议写入aiWaterMark isExport={isExport} position={Config.CommonAppConfig.AiWatermarkPosition} visible={visible} isPreview={isPreview}");
        }


        #endregion

        #region 富文本相关转换
        /// <summary>
        /// 将 Run 的样式转换为文本属性
        /// </summary>
        /// <param name="item">文本片段</param>
        /// <param name="ta">文本属性</param>
        private void TodoInline(Run item, ref TextAttribute ta)
        {
            // Both brushes must be SolidColorBrush. The background color also becomes the shadow
            // color, and a missing background becomes transparent.
            if (item.Background != null)
            {
                ta.TextInfo.BackgroundColor = ((SolidColorBrush)item.Background).Color.ToString();
                ta.TextInfo.ShadowColor = ta.TextInfo.BackgroundColor;
            }
            else
            {
                ta.TextInfo.BackgroundColor = "#00000000";
            }
            if (item.Foreground != null)
            {
                ta.TextInfo.TextColor = ((SolidColorBrush)item.Foreground).Color.ToString();
            }
            ta.TextInfo.ShadowEnable = false;
            ta.TextInfo.ShadowRadius = 10;
            ta.TextInfo.ShadowDx = 2;
            ta.TextInfo.ShadowDy = 2;
            bool isUnderLine = false;
            if (item.TextDecorations != null)
            {
                foreach (var td in item.TextDecorations)
                {
                    if (td.Location == TextDecorationLocation.Underline)
                    {
                        isUnderLine = true;
                    }
                }
            }

            // The family name is restored to protocol text, and ConvertFontFamilyStr returns it
            // unchanged.
            string strText = ConvertFontFamilyStr(Brireria.Core.Program.Helper.WpfFontFamilyLoader.RestoreProtocolText(item.FontFamily.ToString()));
            // Convert.ToInt32 rounds half to even, so 12.5 pt gives 12 and 13.5 gives 14. The
            // style comes from the upper-cased FontStyle name: Normal gives NORMAL and Italic
            // gives ITALIC.
            ta.TextInfo.Font = new CustomFont
            {
                Family = new ObservableCollection<string> { strText },
                Size = System.Convert.ToInt32(item.FontSize),
                Style = (Brireria.Core.Program.Models.Enums.CustomFontStyle)Enum.Parse(typeof(Brireria.Core.Program.Models.Enums.CustomFontStyle), item.FontStyle.ToString().ToUpper()),
                IsUnderline = isUnderLine,
            };

            item.FontWeight.ToString();
            // Weight matters only when it is exactly Bold: NORMAL becomes BOLD and ITALIC becomes
            // BOLD_ITALIC. Other weights, such as SemiBold, are ignored.
            if (item.FontWeight.ToString() == "Bold" && ta.TextInfo.Font.Style == Brireria.Core.Program.Models.Enums.CustomFontStyle.NORMAL)
            {
                ta.TextInfo.Font.Style = Brireria.Core.Program.Models.Enums.CustomFontStyle.BOLD;
            }
            if (item.FontWeight.ToString() == "Bold" && ta.TextInfo.Font.Style == Brireria.Core.Program.Models.Enums.CustomFontStyle.ITALIC)
            {
                ta.TextInfo.Font.Style = Brireria.Core.Program.Models.Enums.CustomFontStyle.BOLD_ITALIC;
            }
        }
        private void TodoInline(TextAttribute taxtInfo, ref Run run)
        {
            // In the reverse direction, colors are parsed from their text form. The font is taken
            // from the registered list, or else loaded from the path that GetFontPathV2 gives for
            // the first family name.
            if (taxtInfo.TextInfo.BackgroundColor != null)
            {
                run.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(taxtInfo.TextInfo.BackgroundColor));
            }
            if (taxtInfo.TextInfo.TextColor != null)
            {
                run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(taxtInfo.TextInfo.TextColor));
            }

            string fontName = taxtInfo.TextInfo.Font.Family[0];

            if (Brireria.Core.Program.Helper.CustomFontManager.Instance.TryGetRegisteredFont(fontName, out var fontInfo) &&
                fontInfo.FontFamily != null)
            {
                run.FontFamily = fontInfo.FontFamily;
            }
            else
            {
                run.FontFamily = Brireria.Core.Program.Helper.WpfFontFamilyLoader.Create(
                    Brireria.Core.Program.Helper.CustomFontManager.Instance.GetFontPathV2(fontName),
                    fontName);
            }

            run.FontSize = taxtInfo.TextInfo.Font.Size;
            if (taxtInfo.TextInfo.Font.IsUnderline == true)
            {
                TextDecoration td = new TextDecoration();
                td.Location = TextDecorationLocation.Underline;
                run.TextDecorations.Add(td);
            }
            // NORMAL sets nothing, so the run keeps any weight or style it already had.
            switch (taxtInfo.TextInfo.Font.Style)
            {
                case Brireria.Core.Program.Models.Enums.CustomFontStyle.NORMAL:
                    break;
                case Brireria.Core.Program.Models.Enums.CustomFontStyle.BOLD:
                    run.FontWeight = FontWeights.Bold;
                    break;
                case Brireria.Core.Program.Models.Enums.CustomFontStyle.ITALIC:
                    run.FontStyle = FontStyles.Italic;
                    break;
                case Brireria.Core.Program.Models.Enums.CustomFontStyle.BOLD_ITALIC:
                    run.FontWeight = FontWeights.Bold;
                    run.FontStyle = FontStyles.Italic;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Every input is returned unchanged, including the three families the switch names.
        /// </summary>
        private string ConvertFontFamilyStr(string fontStr)
        {
            //1.如果FontFamily是宋体等，则直接返回
            switch (fontStr)
            {
                case "宋体": return "宋体";
                case "楷体": return "楷体";
                case "微软雅黑": return "微软雅黑";
                default: break;
            }

            return fontStr;
        }

        private Line ConvertParagraphToLine(System.Windows.Documents.Paragraph Pitem, ref RichTextInfo rti)
        {
            // Each inline adds a new TextAttribute whose Key is the list count before adding. Keys
            // therefore equal list positions (0, 1, 2…), and entry 0 exists once the first inline
            // has been processed.
            Line line = new Line();
            foreach (var inl in Pitem.Inlines)
            {
                TextAttribute ta = new TextAttribute();

                ta.Key = rti.Content.TextAttributes.Count;
                rti.Content.TextAttributes.Add(ta);
                Seg seg = new Seg();
                if (inl is Run)
                {
                    seg.Content = ((Run)inl).Text;
                    TodoInline((Run)inl, ref ta);
                }
                else if (inl is System.Windows.Documents.Span)
                {
                    // Within a Span, only the last Run supplies the segment text and style,
                    // because each Run overwrites the previous one.
                    foreach (var item in ((System.Windows.Documents.Span)inl).Inlines)
                    {
                        if (item is Run)
                        {
                            seg.Content = ((Run)item).Text;
                            TodoInline((Run)item, ref ta);
                        }
                    }
                }
                //如果当前文本属性与0相同，则采用0号文本属性
                if (inl.Background == null && inl.Foreground == null
                    && ta.TextInfo.Font.Family == rti.Content.TextAttributes[0].TextInfo.Font.Family
                    && ta.TextInfo.Font.Size == rti.Content.TextAttributes[0].TextInfo.Font.Size
                    && ta.TextInfo.Font.Style == rti.Content.TextAttributes[0].TextInfo.Font.Style
                    && ta.TextInfo.Font.IsUnderline == rti.Content.TextAttributes[0].TextInfo.Font.IsUnderline)
                {
                    // A segment that matches entry 0 reuses its key. The new attribute stays in
                    // the list either way.
                    seg.AttributeKey = rti.Content.TextAttributes[0].Key;
                    line.Segs.Add(seg);
                }
                else
                {
                    seg.AttributeKey = ta.Key;
                    line.Segs.Add(seg);
                }
            }
            return line;
        }

        #endregion

        #region 转换回调函数
        // 转换回调函数
        public System.Action<RichTextInfo> RichTextCallback { get; set; }
        #endregion

        #region 方案1：完全外部转换逻辑
        /// <summary>
        /// 转换控件里面的媒体资料
        /// </summary>
        /// <param name="wm"></param>
        /// <param name="isExport"></param>
        /// <returns></returns>
        public object ConvertMetadata(WidgetData wm,bool isExport = false)
        {
            // Returns the metadata to publish. Office widgets outside export become a PictureList
            // of page images; DATABASE widgets are relabelled TABLE with their metadata unchanged;
            // all other metadata is returned as it is.
            object obj = wm.Metadata;

            //首先判断单控件发布，Office的情况，Office转为多图片组合
            if (wm.Type == MediaTypeEnum.OfficeControl.ToString() && !isExport)
            {

                var officeModel = wm.GetMetadata<OfficeData>();
                if (officeModel == null)
                {
                    NLogHelper.LogError(LogModuleType.UI, "GetMetadata == null", null);
                    // Missing Office metadata yields null, which callers store as the widget's
                    // Metadata.
                    return null;
                }
                var pictureCollection = new PictureList
                {
                    Guid = officeModel.Guid,
                    ScrollAttributes = officeModel.ScrollAttributes,
                    TwinkleAttributes = officeModel.TwinkleAttributes
                };
                if (officeModel.OfficeType != OfficeDataType.Excel)//Word和PPT
                {
                    if (officeModel.Type == SwitchingType.STATIC)
                    {
                        pictureCollection.Type = SwitchingType.PAGE_SWITCH;//日常其它控件都是静止，但是office这边就是滚动，需要全部改成切换
                    }
                }
                // Scrolling is forced to marquee-up, with head-to-tail joining and zero spacing.
                pictureCollection.ScrollAttributes.Effect.MoveType = MoveType.MARQUEE_UP;//解决office文件滚动问题
                pictureCollection.ScrollAttributes.Effect.IsHeadTail = true;
                pictureCollection.ScrollAttributes.Effect.HeadTailSpacing = "0";

                NLogHelper.LogDebug(LogModuleType.UI, 
                    $"Office转换开始，窗口 {wm.Name} (UUID: {wm.Uuid})，媒体播放时长: {wm.Duration}毫秒，每页时长: {officeModel.OnePageDuration}毫秒，图片数量: {officeModel.ImagePaths?.Count ?? 0}，类型: {officeModel.Type}", 
                    "ConvertMetadata");
                int num = 0;
                // Pages are numbered from 1, each with OnePageDuration. For STATIC, only the first
                // page is kept, with the widget's duration and no in-animation. Example: 4 pages
                // at 5000 ms give a logged total of 20000 ms.
                foreach (var img in officeModel.ImagePaths)
                {
                    num++;
                    string md5 = FileManager.GetMD5WithFilePath(img);
                    PictureItem Picture = new PictureItem()
                    {
                        OriginalDataSource = img,
                        DataSource = md5 + Path.GetExtension(img),
                        Duration = officeModel.OnePageDuration,
                        InAnimation = new Animation()
                        {
                            Type = officeModel.InAnimationType,
                            Duration = officeModel.InAnimationDuration
                        },
                        IsEnable = true,
                        Id = num,
                    };

                    pictureCollection.PictureListSource.Add(Picture);
                    // 播放类型是 STATIC 的情况下，只留下一个图片，时长设置为Widget的时长
                    if (officeModel.Type == SwitchingType.STATIC)
                    {
                        Picture.Duration = wm.Duration;
                        Picture.InAnimation.Type = 0;
                        NLogHelper.LogDebug(LogModuleType.UI,
                            $"Office静止模式：只添加1张图片，每页媒体播放时长设置为: {wm.Duration}毫秒，窗口播放时长: {wm.Duration}毫秒",
                            "ConvertMetadata");
                        break;
                    }
                }
                
                // 计算窗口的播放时长（所有图片时长之和）
                long totalDuration = 0;
                foreach (var picItem in pictureCollection.PictureListSource)
                {
                    totalDuration += picItem.Duration;
                }
                NLogHelper.LogDebug(LogModuleType.UI, 
                    $"Office转换完成，图片数量: {pictureCollection.PictureListSource.Count}，每页媒体播放时长: {(pictureCollection.PictureListSource.Count > 0 ? pictureCollection.PictureListSource[0].Duration : 0)}毫秒，窗口播放时长: {totalDuration}毫秒", 
                    "ConvertMetadata");
                
                // Type is finally set from the Office model, and the sheet details are copied so
                // the fixed-row data survives in the picture list.
                pictureCollection.Type = officeModel.Type;
                pictureCollection.ImageType = officeModel.ImageType;
                pictureCollection.OfficeType = officeModel.OfficeType;
                pictureCollection.FixedRows = officeModel.FixedRows;

                // OriginalType records OfficeControl before the widget becomes PICTURE_GROUP.
                wm.OriginalType = wm.Type;
                wm.Type = nameof(MediaTypeEnum.PICTURE_GROUP);
                return pictureCollection;
            }
            else if (wm.Type == MediaTypeEnum.DATABASE.ToString())
            {
                // Database widgets are published as tables. ConvertPlaylist uses OriginalType
                // DATABASE to choose DataBaseInfos metadata.
                wm.OriginalType = wm.Type;
                wm.Type = MediaTypeEnum.TABLE.ToString();
            }

            return obj;
        }
        #endregion
        #region 点对点协议优化
        /// <summary>
        /// 发布点对点图片脚本
        /// </summary>
        /// <param name="playListModel"></param>
        /// <param name="deviceModel"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="batchId"></param>
        public void PointToPointConverter(PlayListData playListModel, DeviceModel deviceModel, CancellationToken cancellationToken = default, string batchId = null)
        {
            if (playListModel == null || deviceModel == null)
            {
                Brireria.Base.Log.NLogHelper.LogWarn(Brireria.Base.Log.LogModuleType.UI,
                    "[P2P-GrabText] PointToPointConverter 跳过：playListModel或deviceModel为null");
                return;
            }
            // Cancellation is checked here and then passed to the capture and to the batch wait.
            cancellationToken.ThrowIfCancellationRequested();
            // 判断是否为点对点方案：制作分辨率 == 设备真实分辨率
            bool isP2PResolution = (int)playListModel.Width == deviceModel.Width && (int)playListModel.Height == deviceModel.Height;
            string sn = deviceModel.Sn ?? "Unknown";
            Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                $"[P2P-GrabText] PointToPointConverter 进入 SN={sn} Program={playListModel.Width}x{playListModel.Height} Device={deviceModel.Width}x{deviceModel.Height} IsP2P={isP2PResolution} IsJt={playListModel.ProgramType.IsJtProgram()} SceneCount={playListModel.SceneItems?.Count ?? 0}");
            // Runs only for non-JT programs that have scenes and whose size, cast to int, equals
            // the device size exactly.
            if (!playListModel.ProgramType.IsJtProgram() && isP2PResolution && playListModel.SceneItems != null)
            {
                // Pass 1 queues one capture job, with the fonts it needs, for each static or
                // page-switched ARCH_TEXT widget in a container. Scrolling or antialiased text and
                // widgets without metadata are only counted.
                var grabTextJobList = new List<(string type, Guid widgetUuid, string outPath, string contentJson)>();
                var grabTextFontFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int grabSkipScroll = 0, grabSkipAntialiasing = 0, grabSkipMetaNull = 0;
                foreach (var scene in playListModel.SceneItems)
                {
                    if (scene.Page?.WidgetContainers == null || scene.Page.WidgetContainers.Count == 0)
                    {
                        continue;
                    }

                    foreach (var container in scene.Page.WidgetContainers)
                    {
                        if (container.Contents?.Widgets == null || container.Contents.Widgets.Count == 0)
                        {
                            continue;
                        }

                        foreach (var widget in container.Contents.Widgets)
                        {
                            if (widget.Type != MediaTypeEnum.ARCH_TEXT.ToString())
                            {
                                continue;
                            }

                            var richTextInfo = widget.GetMetadata<RichTextInfo>();
                            if (richTextInfo == null)
                            {
                                grabSkipMetaNull++;
                                Brireria.Base.Log.NLogHelper.LogWarn(Brireria.Base.Log.LogModuleType.UI,
                                    $"[P2P-GrabText] 收集跳过 ARCH_TEXT Metadata为空 SN={sn} Uuid={widget.Uuid}");
                                continue;
                            }

                            if (richTextInfo.Content?.DisplayStyle?.Type == SwitchingType.SCROLL)
                            {
                                grabSkipScroll++;
                                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                                    $"[P2P-GrabText] 收集跳过 ARCH_TEXT 滚动 SN={sn} Uuid={widget.Uuid}");
                                continue;
                            }
                            if (richTextInfo.TextAntialiasing)
                            {
                                grabSkipAntialiasing++;
                                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                                    $"[P2P-GrabText] 收集跳过 ARCH_TEXT 锐利化 SN={sn} Uuid={widget.Uuid}");
                                continue;
                            }

                            var outPath = CommonFolderHelper.GetTextImagesCachePath($"{widget.Uuid}.png", widget.Uuid.ToString());
                            // A failure while building a job drops only that widget. Its text
                            // stays ARCH_TEXT unless pass 2 finds a cache left by an earlier run.
                            try
                            {
                                var captureLayout = GrabTextCaptureLayoutResolver.Resolve(container, widget);
                                var contentJson = RichTextCaptureContentBuilder.Build(widget, richTextInfo, captureLayout);
                                grabTextJobList.Add(("ARCH_TEXT", widget.Uuid, outPath, contentJson));
                                CollectGrabTextFontFiles(richTextInfo.Content, grabTextFontFiles, sn, widget.Uuid);
                                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                                    $"[P2P-GrabText] 收集入队 ARCH_TEXT SN={sn} Uuid={widget.Uuid} Output={outPath} CaptureLayout={captureLayout?.width}x{captureLayout?.height} ContentJsonLen={contentJson.Length} CacheExists={PointToPointImageGenerator.HasGrabTextCache(outPath)}");
                            }
                            catch (Exception ex)
                            {
                                // 兜底：构建 contentJson 失败时跳过该控件，让其他截图任务继续执行
                                Brireria.Base.Log.NLogHelper.LogError(Brireria.Base.Log.LogModuleType.UI,
                                    $"[P2P-GrabText] ContentJson 构建失败 ARCH_TEXT Uuid={widget.Uuid} SN={sn}", ex);
                            }
                        }
                    }
                }

                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] 收集完成 SN={sn} BatchCount={grabTextJobList.Count} SkipScroll={grabSkipScroll} SkipAntialiasing={grabSkipAntialiasing} SkipMetaNull={grabSkipMetaNull} BatchId={(string.IsNullOrEmpty(batchId) ? "(none)" : batchId)}");

                if (grabTextJobList.Count > 0)
                {
                    // Without a batch id, the capture runs directly for this call alone.
                    if (string.IsNullOrEmpty(batchId))
                    {
                        // 独立场景：本次独立创建宿主 → 执行 → 销毁
                        _pointToPointImageGenerator.CaptureBatch(grabTextJobList, sn, cancellationToken, grabTextFontFiles);
                    }
                    else
                    {
                        // 批量发布：同一批次内，Leader 执行一次，Follower 等待缓存
                        var grabBatchKey = BatchGrabCoordinator.MakeKey(batchId, playListModel.Uuid);
                        // With a batch id, the first caller for this batch and program becomes the
                        // leader and captures. The other callers wait and then use the cache the
                        // leader wrote.
                        if (BatchGrabCoordinator.Shared.TryBegin(grabBatchKey, out _))
                        {
                            try
                            {
                                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                                    $"[P2P-GrabText] BatchGrab Leader SN={sn} key={grabBatchKey} count={grabTextJobList.Count}");
                                _pointToPointImageGenerator.CaptureBatch(grabTextJobList, sn, cancellationToken, grabTextFontFiles);
                            }
                            finally
                            {
                                // Complete runs in finally, so waiting callers are released even
                                // when the capture throws.
                                BatchGrabCoordinator.Shared.Complete(grabBatchKey);
                            }
                        }
                        else
                        {
                            Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                                $"[P2P-GrabText] BatchGrab Follower wait SN={sn} key={grabBatchKey}");
                            BatchGrabCoordinator.Shared.Wait(grabBatchKey, cancellationToken);
                        }
                    }
                }

                // Pass 2 replaces text widgets with picture groups wherever a cache exists,
                // whether or not pass 1 queued them; colorful text is never queued here.
                int checkedAR = 0;
                int checkedCT = 0;
                foreach (var scene in playListModel.SceneItems)
                {
                    if (scene.Page?.WidgetContainers == null || scene.Page.WidgetContainers.Count == 0)
                    {
                        continue;
                    }
                    foreach (var container in scene.Page.WidgetContainers)
                    {
                        if (container.Contents?.Widgets == null || container.Contents.Widgets.Count == 0)
                        {
                            continue;
                        }
                        foreach (var widget in container.Contents.Widgets)
                        {
                            // Every container widget gets OriginalType set to its current Type
                            // before the check, replacing any earlier value.
                            widget.OriginalType = widget.Type;
                            if (widget.Type == MediaTypeEnum.ARCH_TEXT.ToString())
                            {
                                checkedAR++;
                                CheckRichTextAndConverter(widget, sn);
                            }
                            else if (widget.Type == MediaTypeEnum.COLORFUL_TEXT.ToString())
                            {
                                checkedCT++;
                                CheckColorfulTextAndConverter(widget, sn);
                            }
                        }
                    }
                }
                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] PointToPointConverter 结束 SN={sn} CheckedARCH_TEXT={checkedAR} CheckedCOLORFUL_TEXT={checkedCT}");
                return;
            }

            Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                $"[P2P-GrabText] PointToPointConverter 不进入生图 SN={sn} 原因=" + (playListModel.ProgramType.IsJtProgram() ? "JT节目" : (!isP2PResolution ? "非点对点分辨率" : "SceneItems为空")));
        }

        /// <summary>
        /// 收集 grab-text 渲染所需字体的物理文件。系统字体目录（%WINDIR%\Fonts）
        /// 下的字体被过滤，无须上传系统字体。
        /// </summary>
        private static void CollectGrabTextFontFiles(
            Brireria.Core.Program.Models.JsonModel.RichText.RichTextContent content,
            System.Collections.Generic.HashSet<string> fontFiles,
            string sn,
            System.Guid widgetUuid)
        {
            if (content == null) return;
            try
            {
                // Font lookups that throw are logged as warnings and never stop the publish.
                var fonts = Brireria.Core.Program.Helper.RichTextContentHelper.GetAllExistFontPath(content);
                foreach (var f in fonts)
                {
                    var path = f?.FontPath;
                    // Blank paths and fonts under the Windows fonts folder, matched as a
                    // case-insensitive prefix, are skipped. The set also ignores case, so each
                    // font file appears once.
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    // 过滤系统字体；自定义字体须上传
                    if (!string.IsNullOrEmpty(SystemFontsDirectory)
                        && path.StartsWith(SystemFontsDirectory, StringComparison.OrdinalIgnoreCase))
                        continue;
                    fontFiles.Add(path);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.UI,
                    $"[P2P-GrabText] 收集文本字体失败 SN={sn} Uuid={widgetUuid}: {ex.Message}");
            }
        }
        /// <summary>
        /// 检查图片和转换
        /// </summary>
        /// <param name="wm"></param>
        /// <param name="sn"></param>
        private void CheckRichTextAndConverter(WidgetData wm, string sn)
        {
            if (wm.Type != MediaTypeEnum.ARCH_TEXT.ToString())
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: Widget类型不是ARCH_TEXT，跳过处理，SN={sn}, Uuid={wm.Uuid}, Type={wm.Type}");
                return;
            }

            RichTextInfo richTextInfo = wm.GetMetadata<RichTextInfo>();
            if (richTextInfo == null)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: RichTextInfo为null，跳过处理，SN={sn}, Uuid={wm.Uuid}");
                return;
            }

            // The same exclusions as pass 1 apply: scrolling or antialiased text is left as
            // ARCH_TEXT.
            if (richTextInfo.Content?.DisplayStyle?.Type == SwitchingType.SCROLL)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: 滚动类型不需要转协议，跳过处理，SN={sn}, Uuid={wm.Uuid}, DisplayStyle.Type={richTextInfo.Content?.DisplayStyle?.Type}");
                return;
            }
            if (richTextInfo.TextAntialiasing)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: 开启锐利化不需要转点对点，跳过处理，SN={sn}, Uuid={wm.Uuid}, TextAntialiasing={richTextInfo.TextAntialiasing}");
                return;
            }

            var requestedPath = CommonFolderHelper.GetTextImagesCachePath(wm.Uuid.ToString() + ".png", wm.Uuid.ToString());
            var cachePath = PointToPointImageGenerator.ResolvePrimaryCachePath(requestedPath);

            NLogHelper.LogInfo(LogModuleType.UI,
                $"[P2P-GrabText] CheckRichTextAndConverter 开始 SN={sn} Uuid={wm.Uuid} DisplayStyle.Type={richTextInfo.Content?.DisplayStyle?.Type} Requested={requestedPath} Primary={cachePath} CacheExists={cachePath != null}");

            // A null primary path means there is no cache, and the widget keeps its type.
            if (cachePath == null)
            {
                NLogHelper.LogWarn(LogModuleType.UI,
                    $"[P2P-GrabText] CheckRichTextAndConverter 点对点图片不存在，保持ARCH_TEXT SN={sn} Uuid={wm.Uuid}");
                return;
            }

            var imagePaths = new List<string>();

            // Static text uses the single primary image. Page-switched text uses every page image
            // found in the cache folder, in page order.
            if (richTextInfo.Content?.DisplayStyle?.Type == SwitchingType.STATIC)
            {
                imagePaths.Add(cachePath);
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: STATIC类型，添加单张图片，SN={sn}, Uuid={wm.Uuid}, path={cachePath}, imagePaths.Count={imagePaths.Count}");
            }
            else
            {
                FileInfo fileInfo = new FileInfo(requestedPath);
                DirectoryInfo cacheDir = fileInfo.Directory;

                if (cacheDir == null || !Brireria.Base.Uitls.FileHelper.IsExistDirectory(cacheDir.FullName))
                {
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"CheckRichTextAndConverter: 点对点图片 cacheDir == null, SN={sn}, Uuid={wm.Uuid}, cacheDir={cacheDir?.FullName ?? "null"}");
                    return;
                }

                bool ret = GetCacheImageResult(cacheDir.FullName, out imagePaths, sn);
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: 非STATIC类型，GetCacheImageResult返回={ret}, SN={sn}, Uuid={wm.Uuid}, cacheDir={cacheDir.FullName}, imagePaths.Count={imagePaths.Count}");
            }

            if (imagePaths == null || imagePaths.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: 警告！imagePaths为空，但即将转换为PICTURE_GROUP, SN={sn}, Uuid={wm.Uuid}, DisplayStyle.Type={richTextInfo.Content?.DisplayStyle?.Type}");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"CheckRichTextAndConverter: 准备转换为PICTURE_GROUP, SN={sn}, Uuid={wm.Uuid}, imagePaths.Count={imagePaths.Count}");
            }

            // The type switches even when no image was found, which leaves an empty picture list.
            wm.OriginalType = wm.Type;
            wm.Type = nameof(MediaTypeEnum.PICTURE_GROUP);
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[P2P-GrabText] CheckRichTextAndConverter 已替换为PICTURE_GROUP SN={sn} Uuid={wm.Uuid} imageCount={imagePaths?.Count ?? 0}");

            ConvertToPictureGroup(richTextInfo, imagePaths, wm.Duration, richTextInfo.Content?.DisplayStyle?.PageSwitchAttributes, sn);
        }

        private static void ConvertToPictureGroup(RichTextInfo richTextInfo, List<string> imagePaths, long widgetDuration, Brireria.Core.Program.Models.JsonModel.RichText.PageSwitchAttributes pageSwitchAttributes, string sn)
        {
            NLogHelper.LogInfo(LogModuleType.UI, 
                $"ConvertToPictureGroup: 开始转换，SN={sn}, imagePaths={(imagePaths == null ? "null" : imagePaths.Count.ToString())}, widgetDuration={widgetDuration}, pageSwitchAttributes={(pageSwitchAttributes == null ? "null" : "not null")}");
            
            if (imagePaths == null || imagePaths.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.UI, 
                    $"ConvertToPictureGroup: 错误！imagePaths为空或null，无法转换为图片组，将创建空的PictureListSource，SN={sn}");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.UI, 
                    $"ConvertToPictureGroup: imagePaths详情，SN={sn}, Count={imagePaths.Count}");
                for (int i = 0; i < imagePaths.Count && i < 5; i++)
                {
                    NLogHelper.LogInfo(LogModuleType.UI, 
                        $"ConvertToPictureGroup: imagePaths[{i}]={imagePaths[i]}, SN={sn}");
                }
                if (imagePaths.Count > 5)
                {
                    NLogHelper.LogInfo(LogModuleType.UI, 
                        $"ConvertToPictureGroup: ... 还有{imagePaths.Count - 5}个图片路径未列出，SN={sn}");
                }
            }
            
            richTextInfo.PictureListSource = new System.Collections.ObjectModel.ObservableCollection<PictureItem>();

            // Page-switched text: each image lasts RemainDuration and uses the page in-animation.
            // Otherwise the text becomes STATIC, with the widget's duration and no animation.
            // Example: 3 images at RemainDuration 4000 give a logged total of 12000 ms.
            long onePageDuration = widgetDuration;
            long inAnimationDuration = 0;
            int inAnimationType = 0;

            /*
             * 两个类型的输入参数不同
             * 需要匹配RichTextInfo.Type的属性和PictureList.Type的属性
             */
            if (pageSwitchAttributes != null)
            {
                richTextInfo.Type = SwitchingType.PAGE_SWITCH;

                // 入场动画参数仅在页面切换模式下使用
                inAnimationDuration = pageSwitchAttributes.InAnimation.Duration;
                inAnimationType = pageSwitchAttributes.InAnimation.Type;
                onePageDuration = pageSwitchAttributes.RemainDuration;
                
                NLogHelper.LogDebug(LogModuleType.UI, 
                    $"使用页面切换属性，每页媒体播放时长: {onePageDuration}毫秒（来自RemainDuration），原媒体播放时长: {widgetDuration}毫秒");
                NLogHelper.LogInfo(LogModuleType.UI, 
                    $"ConvertToPictureGroup: PAGE_SWITCH模式，SN={sn}, onePageDuration={onePageDuration}, inAnimationDuration={inAnimationDuration}, inAnimationType={inAnimationType}");
            }
            else
            {
                richTextInfo.Type = SwitchingType.STATIC;
                NLogHelper.LogDebug(LogModuleType.UI, 
                    $"使用静态模式，每页媒体播放时长: {onePageDuration}毫秒（等于原媒体播放时长）");
            }

            int num = 0;
            int addedCount = 0;
            // Images are numbered from 1 in the order given and are uploaded under hash plus
            // extension.
            foreach (var item in imagePaths)
            {
                num++;
                string md5 = FileManager.GetMD5WithFilePath(item);
                var pictureItem = new PictureItem()
                {
                    OriginalDataSource = item,
                    DataSource = md5 + Path.GetExtension(item),
                    Duration = onePageDuration,
                    InAnimation = new Animation()
                    {
                        Type = inAnimationType,
                        Duration = inAnimationDuration
                    },
                    IsEnable = true,
                    Id = num,
                };

                richTextInfo.PictureListSource.Add(pictureItem);
                addedCount++;
            }

            // 计算窗口的播放时长（所有图片时长之和）
            long totalDuration = onePageDuration * richTextInfo.PictureListSource.Count;
            
            NLogHelper.LogDebug(LogModuleType.UI, 
                $"文本转图片组完成，图片数量: {richTextInfo.PictureListSource.Count}，每页媒体播放时长: {onePageDuration}毫秒，窗口播放时长: {totalDuration}毫秒");
        }

        private void CheckColorfulTextAndConverter(WidgetData wm, string sn)
        {
            if (wm.Type != MediaTypeEnum.COLORFUL_TEXT.ToString())
            {
                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] CheckColorfulTextAndConverter 类型非COLORFUL_TEXT，跳过 SN={sn} Uuid={wm.Uuid} Type={wm.Type}");
                return;
            }

            var metadata = wm.GetMetadata<ColorfulTextMediaInfo>();
            if (metadata == null)
            {
                Brireria.Base.Log.NLogHelper.LogWarn(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] CheckColorfulTextAndConverter Metadata为空 SN={sn} Uuid={wm.Uuid}");
                return;
            }
            // ContentInfo.Type is a string, so it is compared with the enum names.
            if (metadata.ContentInfo?.Type == SwitchingType.SCROLL.ToString())
            {
                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] CheckColorfulTextAndConverter 滚动跳过 SN={sn} Uuid={wm.Uuid}");
                return;
            }

            var requestedCachePath = CommonFolderHelper.GetColorfulTextImagesCachePath($"{wm.Uuid}.png", wm.Uuid.ToString());
            var cachePath = PointToPointImageGenerator.ResolvePrimaryCachePath(requestedCachePath);

            Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                $"[P2P-GrabText] CheckColorfulTextAndConverter 开始 SN={sn} Uuid={wm.Uuid} Type={metadata.ContentInfo?.Type} Requested={requestedCachePath} Primary={cachePath} CacheExists={cachePath != null}");

            if (cachePath == null)
            {
                Brireria.Base.Log.NLogHelper.LogWarn(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] CheckColorfulTextAndConverter 点对点图片不存在，保持COLORFUL_TEXT SN={sn} Uuid={wm.Uuid}");
                return;
            }

            var outputImages = new List<string>();
            // Static text uses the single primary image, and page-switched text uses all page
            // images from the cache folder. A missing folder returns without changing the type.
            if (metadata.ContentInfo?.Type == SwitchingType.STATIC.ToString())
            {
                outputImages.Add(cachePath);
                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] CheckColorfulTextAndConverter STATIC 单图 SN={sn} Uuid={wm.Uuid} path={cachePath}");
            }
            else
            {
                var cacheFileInfo = new FileInfo(requestedCachePath);
                var cacheDir = cacheFileInfo.Directory;
                if (cacheDir == null || !Brireria.Base.Uitls.FileHelper.IsExistDirectory(cacheDir.FullName))
                {
                    Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                        $"[P2P-GrabText] CheckColorfulTextAndConverter cacheDir无效 SN={sn} Uuid={wm.Uuid}");
                    return;
                }

                GetCacheImageResult(cacheDir.FullName, out outputImages, sn);
                Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                    $"[P2P-GrabText] CheckColorfulTextAndConverter 翻页多图 SN={sn} Uuid={wm.Uuid} imageCount={outputImages?.Count ?? 0} dir={cacheDir.FullName}");
            }

            wm.OriginalType = wm.Type;
            wm.Type = nameof(MediaTypeEnum.PICTURE_GROUP);
            Brireria.Base.Log.NLogHelper.LogInfo(Brireria.Base.Log.LogModuleType.UI,
                $"[P2P-GrabText] CheckColorfulTextAndConverter 已替换为PICTURE_GROUP SN={sn} Uuid={wm.Uuid} imageCount={outputImages?.Count ?? 0}");
            ConvertColorfulTextToPictureGroup(metadata, outputImages, wm.Duration);
        }

        private static void ConvertColorfulTextToPictureGroup(ColorfulTextMediaInfo colorfulTextInfo, List<string> imagePaths, long widgetDuration)
        {
            NLogHelper.LogDebug(LogModuleType.UI, 
                $"开始转换炫彩字为图片组，媒体播放时长: {widgetDuration}毫秒，图片数量: {imagePaths?.Count ?? 0}");
            
            // 1. 转换 TwinkleAttributes（闪烁属性）
            colorfulTextInfo.TwinkleAttributes = colorfulTextInfo.ContentInfo.TwinkleAttributes;
            
            // 2. 转换 PictureList 属性
            colorfulTextInfo.PictureListSource = new System.Collections.ObjectModel.ObservableCollection<PictureItem>();

            // 3. 每张图片的时长等于原媒体播放时长
            var onePageDuration = widgetDuration;

            // 4. 填充图片列表（PictureItem）
            int num = 0;
            // Every image lasts the full widget duration, and no in-animation is set. The twinkle
            // settings were taken from ContentInfo above.
            foreach (var item in imagePaths)
            {
                num++;
                string md5 = FileManager.GetMD5WithFilePath(item);
                var pictureItem = new PictureItem()
                {
                    OriginalDataSource = item,
                    DataSource = md5 + Path.GetExtension(item),
                    Duration = onePageDuration,
                    IsEnable = true,
                    Id = num,
                };
                colorfulTextInfo.PictureListSource.Add(pictureItem);
            }
            
            // 计算窗口的播放时长（所有图片时长之和）
            long totalDuration = onePageDuration * colorfulTextInfo.PictureListSource.Count;
            
            NLogHelper.LogDebug(LogModuleType.UI, 
                $"炫彩字转图片组完成，图片数量: {colorfulTextInfo.PictureListSource.Count}，每页媒体播放时长: {onePageDuration}毫秒，窗口播放时长: {totalDuration}毫秒");
        }

        private static bool GetCacheImageResult(string outPath, out List<string> outputImages, string sn)
        {
            NLogHelper.LogInfo(LogModuleType.UI, 
                $"GetCacheImageResult: 开始获取缓存图片，SN={sn}, outPath={outPath}");
            
            outputImages = new List<string>();
            // Returns false with an empty list when the folder is missing. Otherwise it returns
            // true exactly when at least one image qualifies.
            if (!Directory.Exists(outPath))
            {
                NLogHelper.LogInfo(LogModuleType.UI, 
                    $"GetCacheImageResult: 目录不存在，SN={sn}, outPath={outPath}");
                return false;
            }

            // The folder's last segment, with trailing separators removed, is the uuid that file
            // names must start with.
            var widgetUuid = Path.GetFileName(outPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var usableImages = new List<(bool isGrabTextPaged, int pageIndex, string fileName, string fullPath)>();
            foreach (var imgFile in Directory.GetFiles(outPath))
            {
                var fileName = Path.GetFileName(imgFile);
                var extension = Path.GetExtension(imgFile);
                // Skips names that contain temp in any case, and any file that is not .png or
                // .jpg.
                if (fileName.Contains("temp", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!extension.Equals(".png", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var fileStem = Path.GetFileNameWithoutExtension(imgFile);
                if (!TryGetPointToPointCachePageIndex(fileStem, widgetUuid, out var pageIndex, out var isGrabTextPaged))
                {
                    continue;
                }

                usableImages.Add((isGrabTextPaged, pageIndex, fileName, imgFile));
            }

            // 分页缓存为 uuid_000/001/...，需精确匹配 "{uuid}_数字"；否则使用 {uuid}.png / {uuid}.jpg。
            var pagedCandidates = usableImages.Where(image => image.isGrabTextPaged).ToList();
            // Paged files win: if any {uuid}_N file exists, unpaged ones are ignored. Example:
            // U.png, U_000.png, U_010.jpg, U_001.png and U_temp.png give U_000, U_001, U_010.
            var availableImages = (pagedCandidates.Count > 0 ? pagedCandidates : usableImages)
                .OrderBy(image => image.pageIndex)
                .ThenBy(image => image.fileName, StringComparer.OrdinalIgnoreCase)
                .Select(image => image.fullPath)
                .ToList();
            
            outputImages = availableImages;
            bool result = outputImages.Count > 0;
            
            NLogHelper.LogInfo(LogModuleType.UI, 
                $"GetCacheImageResult: 处理完成，SN={sn}, 有效图片数={outputImages.Count}, 返回结果={result}");
            
            return result;
        }

        private static bool TryGetPointToPointCachePageIndex(string fileStem, string widgetUuid, out int pageIndex, out bool isGrabTextPaged)
        {
            // Accepts the uuid alone (page 0, not paged), uuid_N (paged), or the uuid followed
            // directly by digits (not paged). NumberStyles.None allows digits only, so U_, U_-1,
            // U_1a and numbers too large for int are rejected.
            pageIndex = 0;
            isGrabTextPaged = false;
            if (string.IsNullOrEmpty(fileStem) || string.IsNullOrEmpty(widgetUuid))
            {
                return false;
            }

            if (string.Equals(fileStem, widgetUuid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!fileStem.StartsWith(widgetUuid, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var suffix = fileStem[widgetUuid.Length..];
            if (suffix.StartsWith("_", StringComparison.Ordinal))
            {
                isGrabTextPaged = true;
                suffix = suffix[1..];
            }

            return suffix.Length > 0
                && int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out pageIndex)
                && pageIndex >= 0;
        }
        #endregion
        #endregion

        public static bool IsLongScreenProgram(PlayListData playListModel, DeviceModel deviceModel)
        {
            // A program is long-screen when its width exceeds the device's maximum width: 3840
            // against 1920 is, while 1920 against 1920 is not. Without a device, it never is.
            if (deviceModel == null) return false; //导出U盘判断

            //是否超屏判断
            if (playListModel.Width > deviceModel.MaxWidth)
            {
                return true;
            }
            return false;
        }


    }
}
