/*
 * Supports the URM display. It turns color-map parameters from the image processing settings into
 * packed ARGB color tables, and prepares and renders the velocity video through _urmProcessAlg.
 * Start points and frame indices for the video come from the URM mode record. It also builds
 * measurement images and a trace mask, and advances a video frame counter on an event. PreURMVideo
 * writes the color table and velocity range into the record, and CalURMVideo renders all frames
 * into one native buffer, which it returns inside a URMVideoTemp.
 */
using System;
using System.Collections.Generic;
using Alsaren.Controls.ImageControls.ImageControl;
using Alsaren.DataManager.AD;
using Alsaren.DataManager.Base.AbstractParams;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Display;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Processing.Graph;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Scanning;
using Alsaren.DataManager.Settings;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.AI;
using Alsaren.Infrastructure.Application;
using Alsaren.Infrastructure.AD;
using Alsaren.Infrastructure.Constants;
using Alsaren.Infrastructure.Data;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Log;
using Alsaren.Infrastructure.Utilities;
using Alsaren.Models.Base;
using Alsaren.Core.Graph;
using Alsaren.ImageMap.Processor;
using Alsaren.ProcessUnits.DisplayLib.URM;
using Trapz_APISDKDotNet;
using AIVisualizerConfload;
using MoreLinq;
using PixelColor = System.Int32;
using woanware;
using VideoStatusInspectorLib;
using Alsaren.Controls.ImageControls.ImageControl.Info;
using DrawElement = Alsaren.Controls.ImageControls.ImageControl.Element.DrawElement;
using DrawElementColorType = Alsaren.Controls.ImageControls.ImageControl.Element.DrawElementColorType;
using DrawElementGroup = Alsaren.Controls.ImageControls.ImageControl.Element.DrawElementGroup;
using Model;
using Graph.Runtime;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    public sealed partial class TFModeDispImpl : Visualizer, IAIRecognizeVisualizer, ITFModeDisp, ISubProcessUnit
    {
        #region URM相关 
        /// <summary>
        /// Reads the red, green, blue and length lists for the named map; each lookup runs only if
        /// the earlier ones succeeded. The result holds one packed 32-bit color for each index
        /// below length[0].
        /// </summary>
        public ColorTable GetURMColorMap(string colorMap)
        {
            bool res;
            List<int> r = new List<int>();
            List<int> g = new List<int>(); 
            List<int> b = new List<int>();
            List<int> length = new List<int>();
            res = _record.ImagePP.GetParameter(colorMap, "SR_Map_R", r);
            res = res && _record.ImagePP.GetParameter(colorMap, "SR_Map_G", g);
            res = res && _record.ImagePP.GetParameter(colorMap, "SR_Map_B", b);
            res = res && _record.ImagePP.GetParameter(colorMap, "SR_Map_Length", length);
            // length[0] is read only when res is true, so a failed lookup that leaves the
            // list empty returns an empty table.
            var colorTable = new ColorTable(res ? length[0] * 4 : 0);
            if (res)
            {
                IValueAccessor<uint> accessor = colorTable;
                for (int i = 0; i < length[0]; i = i + 1)
                {
                    // Alpha is forced to 0xff so every entry is opaque; green goes into bits 8-15
                    // and blue into bits 0-7, with red in bits 16-23.
                    long temp = r[i] << 16 | g[i] << 8 | b[i] | 0xff000000L;
                    // temp is a long because of the 0xff000000L term, and the uint cast keeps the
                    // low 32 bits. For r=255, g=128, b=0 this gives 0xFFFF8000.
                    accessor[i] = (uint)(temp);
                }
            }
            return colorTable;
        }
        /// <summary>
        /// Picks the output buffer and range fields by type. Img fills the density image and
        /// _denMax/_denMin; Velocity fills the velocity image and _velMax/_velMin. The ranges are
        /// passed by ref so the algorithm writes them back, and any other type does nothing.
        /// </summary>
        public void CreateURMMeasuerImg(URMType urmtype)
        {
            if (urmtype == URMType.Img)
                 _urmProcessAlg.CalURMMeasurImg(_urmMeasureAlg._URMDenMeasureImg.Start, (int)urmtype, ref _urmMeasureAlg._denMax, ref _urmMeasureAlg._denMin);
            else if (urmtype == URMType.Velocity)
                _urmProcessAlg.CalURMMeasurImg(_urmMeasureAlg._URMVelMeasureImg.Start, (int)urmtype, ref _urmMeasureAlg._velMax, ref _urmMeasureAlg._velMin);
        }
        /// <summary>
        /// Scales each _urmTraceDPoints entry by the bitmap's pixel width and height, so entries
        /// are treated as fractions of the image: (0.5, 0.25) on an 800x600 bitmap becomes (400,
        /// 150).
        /// </summary>
        public void CalTracePointMask()
        {
            int length = _urmTraceDPoints.Length;
            List<DPoint> points = new List<DPoint>();
            for (int i = 0; i < length; i++)
            {
                DPoint tempPoint = new DPoint(_urmTraceDPoints[i].X * BitmapInfo.PixelWidth,
                    _urmTraceDPoints[i].Y * BitmapInfo.PixelHeight);
                points.Add(tempPoint);
            }
            _urmProcessAlg.CalTraceMaskImg(BitmapInfo.PixelWidth, BitmapInfo.PixelHeight, points);
        }
        public unsafe URMVideoTemp CalURMVideo()
        {
            URMVideoTemp _urmVideoTemp = new URMVideoTemp();
            _urmVideoTemp.Width = _urmImgDrawParam.Screenimgwidth;
            _urmVideoTemp.Height = _urmImgDrawParam.Screenimgheight;
            URMPoint[] urmStartPoints = _URMModeRecord.GetParameter<URMPoint[]>(RecordParams.URMVelVideoStartPoint);
            int[] urmVelVideoframes = _URMModeRecord.GetParameter<int[]>(RecordParams.URMVelVideoFrames);
            _urmVideoTemp.Frames = urmVelVideoframes.Length;
            // Reserves four bytes per pixel for every frame; a 640x480 screen image with 10 frames
            // needs 12,288,000 bytes.
            NativeArray TempVideoImage = new NativeArray(_urmImgDrawParam.Screenimgwidth * _urmImgDrawParam.Screenimgheight * 4 * urmVelVideoframes.Length);
            _urmVideoTemp.DstArray = TempVideoImage;
            ColorTable URMColormap = GetURMColorMap("SRColorMap:ColorMap4");
            // The arrays are pinned so their addresses stay fixed while the algorithm uses the
            // pointers.
            fixed (URMPoint* pStartPoints = urmStartPoints)
            {
                fixed (int* pFrames = urmVelVideoframes)
                {
                    _URMModeRecord.TryGetParameter<string>(RecordParams.URMVelVideoRunning, out string running);
                    int runStatue = 0;
                    // Maps the running setting to a code: On is 2, Mid is 1, and Off, any other
                    // value or a missing parameter is 0.
                    switch (running)
                    {
                        case "On":
                            runStatue = 2;
                            break;
                        case "Mid":
                            runStatue = 1;
                            break;
                        case "Off":
                            runStatue = 0;
                            break;
                        default:
                            runStatue = 0;
                            break;
                    }
                    _urmProcessAlg.CalURMVideo(TempVideoImage, _urmVideoParam, pStartPoints, urmVelVideoframes.Length, pFrames, URMColormap.Address, runStatue);
                }
            }
            return _urmVideoTemp;
        }
        /// <summary>
        /// Stores the color table first, then lets the algorithm compute the velocity range over
        /// the selected frames and writes the resulting min and max to the record. Both start at
        /// 0.0, so the stored values are whatever the algorithm returns through ref.
        /// </summary>
        public unsafe void PreURMVideo()
        {
            vediotable = GetURMColorMap("SRColorMap:ColorMap4");
            URMPoint[] urmStartPoints = _URMModeRecord.GetParameter<URMPoint[]>(RecordParams.URMVelVideoStartPoint);
            int[] urmVelVideoframes = _URMModeRecord.GetParameter<int[]>(RecordParams.URMVelVideoFrames);
            _URMModeRecord.SetParameter<ColorTable>(RecordParams.URMMapColorTable, vediotable);
            double velMin = 0.0;
            double velMax = 0.0;
            fixed (URMPoint* pStartPoints = urmStartPoints)
            {
                fixed (int* pFrames = urmVelVideoframes)
                {
                    _urmProcessAlg.PreURMVideo(_urmVideoParam, pStartPoints, urmVelVideoframes.Length, pFrames, ref velMin, ref velMax);
                }
            }
            _URMModeRecord.SetParameter<double>(RecordParams.URMMapVelMin, velMin);
            _URMModeRecord.SetParameter<double>(RecordParams.URMMapVelMax, velMax);
        }
        /// <summary>
        /// The index wraps before the update, so URMVideoUpdate sees values 0 to 199. At 199 the
        /// update runs and the index becomes 200; on the next event it is reset to 0 first.
        /// </summary>
        private void OnVideoImgChangeEvent(object sender, EventArgs e)
        {
                if (_videoIndex > 199)
                {
                    _videoIndex = 0;
                }
                URMVideoUpdate();
                _videoIndex++;
        }
        #endregion
    }
}
