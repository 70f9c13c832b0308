/*
 * Fills the fusion algorithm's argument set and a nine-entry per-frame gain table from one of two
 * sources, then writes them back out. When Update reads from the ImagePP resources, every key has
 * a fallback default, and the key variant can depend on the smart-focus and OTVF flags. When it
 * does not, it reads stored record parameters, looking in the processing cache first and the
 * render record second. SaveParams writes the current values to both stores under the same record
 * keys, so a later non-resource Update reads back what was saved. SaveOtvfParam stores only the
 * stretch pair, under the OTVF keys that Update's OTVF branches read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib.VFusionFilter
{
    internal sealed class XreMeanArgAccessor
    {
        private readonly ImagePP _ipp;
        /// <summary>
        /// Two parameter stores. Reads try _output first and fall back to _render; writes go to
        /// both.
        /// </summary>
        private readonly ProcessingCache _output;
        private readonly DataManager.Render.RenderRecord _render;

        /// <summary>
        /// A public field that Update overwrites member by member; the save methods read from it.
        /// </summary>
        public XreMeanArg AlgoArg;
        /// <summary>
        /// Fixed at nine entries. Entries that a read does not cover keep their previous values.
        /// </summary>
        public float[] FrameGain { get; }

        public XreMeanArgAccessor(
            ImagePP ipp,
            ProcessingCache output,
            DataManager.Render.RenderRecord render)
        {
            _ipp = ipp;
            _output = output;
            _render = render;
            FrameGain = new float[9];
        }

        /// <summary>
        /// readResource chooses the source. The resource path applies a default for any missing
        /// key. The stored-parameter path logs each missing key and falls back to default(T),
        /// except for the OTVF overrides.
        /// </summary>
        public void Update(VFusionParameters param, TimeStamp time, Boolean readResource, bool isOTVF)
        {
            if (readResource)
            {
                // The third argument of GetValue is the value used when the key is absent, for
                // example 0.0 for the gain unit and 1.0 for the threshold.
                AlgoArg.m_gainUnit = _ipp.GetValue("VFusionFilter", "VFusionGainUnit", 0.0f);
                AlgoArg.m_gainThresh = _ipp.GetValue("VFusionFilter", "VFusionGainThresh", 1.0f);
                var gain = new List<float>();
                // The key embeds the level: VFusionLevel 2 reads VFusionGain2. The list itself is
                // passed as the fallback.
                _ipp.GetParameter("VFusionFilter",
                    string.Format("VFusionGain{0}", param.VFusionLevel),
                    gain, gain);
                // List.CopyTo throws ArgumentException if more than nine values arrive. With
                // fewer, only the leading entries of FrameGain change.
                gain.CopyTo(FrameGain);

                // Smart focus reads the _SF variants of the stretch pair. Either way the fallbacks
                // are 0 and 255.
                if (param.isSmartFocus)
                {
                    AlgoArg.m_grayStretchLeftYZ = _ipp.GetValue("VFusionFilter", "VFusionStretchLeftYZ_SF", 0.0f);
                    AlgoArg.m_grayStretchRightYZ = _ipp.GetValue("VFusionFilter", "VFusionStretchRightYZ_SF", 255.0f);
                }
                else
                {
                    AlgoArg.m_grayStretchLeftYZ = _ipp.GetValue("VFusionFilter", "VFusionStretchLeftYZ", 0.0f);
                    AlgoArg.m_grayStretchRightYZ = _ipp.GetValue("VFusionFilter", "VFusionStretchRightYZ", 255.0f);
                }

                if (isOTVF)
                {
                    // -1 is the default for a missing key, and only a non-negative value replaces
                    // the pair chosen above. An absent key or -1 keeps it; 10 replaces it. The
                    // same local is reused for the right value.
                    var stretchLZ = _ipp.GetValue("VFusionFilter", "VFusionStretchLeftYZ_OTVF", -1.0f);
                    if (stretchLZ >= 0.0f)
                    {
                        AlgoArg.m_grayStretchLeftYZ = stretchLZ;
                    }
                    stretchLZ = _ipp.GetValue("VFusionFilter", "VFusionStretchRightYZ_OTVF", -1.0f);
                    if (stretchLZ >= 0.0f)
                    {
                        AlgoArg.m_grayStretchRightYZ = stretchLZ;
                    }
                }

                AlgoArg.m_spliceFactor1 = _ipp.GetValue("VFusionFilter", "XreSpliceFactor1", 0.5);
                AlgoArg.m_spliceFactor2 = _ipp.GetValue("VFusionFilter", "XreSpliceFactor2", 0.1);

                var xreParams = new List<double>();
                // The list is reused for five reads, and indices 0 to 2 are taken right after each
                // one. Each read must leave at least three entries, or the indexer throws
                // ArgumentOutOfRangeException.
                _ipp.GetParameter("VFusionFilter", "XreXTiltSdQz",
                    xreParams, new double[] {1.0, 1.0, 1.0});
                AlgoArg.m_zXTiltSdQz1 = xreParams[0];
                AlgoArg.m_zXTiltSdQz2 = xreParams[1];
                AlgoArg.m_zXTiltSdQz3 = xreParams[2];


                _ipp.GetParameter("VFusionFilter", "XreDTiltSdQz",
                    xreParams, new double[] {1.0, 1.0, 1.0});
                AlgoArg.m_zDTiltSdQz1 = xreParams[0];
                AlgoArg.m_zDTiltSdQz2 = xreParams[1];
                AlgoArg.m_zDTiltSdQz3 = xreParams[2];

                _ipp.GetParameter("VFusionFilter", "XreXFocusSdQz",
                    xreParams, new double[] {1.0, 1.0, 1.0});
                AlgoArg.m_zXFocusSdQz1 = xreParams[0];
                AlgoArg.m_zXFocusSdQz2 = xreParams[1];
                AlgoArg.m_zXFocusSdQz3 = xreParams[2];

                _ipp.GetParameter("VFusionFilter", "XreDFocusSdQz",
                    xreParams, new double[] {1.0, 1.0, 1.0});
                AlgoArg.m_zDFocusSdQz1 = xreParams[0];
                AlgoArg.m_zDFocusSdQz2 = xreParams[1];
                AlgoArg.m_zDFocusSdQz3 = xreParams[2];

                _ipp.GetParameter("VFusionFilter", "XreMFocusSdQz",
                    xreParams, new double[] {1.0, 1.0, 1.0});
                AlgoArg.m_zMFocusSdQz1 = xreParams[0];
                AlgoArg.m_zMFocusSdQz2 = xreParams[1];
                AlgoArg.m_zMFocusSdQz3 = xreParams[2];

                // This read needs four entries; its fallback supplies 1, 2, 3 and 4.
                _ipp.GetParameter("VFusionFilter", "XreZoneEndDepth",
                    xreParams, new double[] {1.0, 2.0, 3.0, 4.0});
                AlgoArg.m_zoneEndDepth1 = xreParams[0];
                AlgoArg.m_zoneEndDepth2 = xreParams[1];
                AlgoArg.m_zoneEndDepth3 = xreParams[2];
                AlgoArg.m_zoneEndDepth4 = xreParams[3];

                // A string setting with the fallback "Mean"; it is stored in AlgoArg unchanged.
                AlgoArg.m_method = _ipp.GetValue("VFusionFilter", "VFusionMethod", "Mean");

                AlgoArg.m_Motion_max = _ipp.GetValue("VFusionFilter",
                    "VFusionMotion_max", 0.9f);
                AlgoArg.m_Smooth_high = _ipp.GetValue("VFusionFilter",
                    "VFusionSmooth_high", 0.65f);
                AlgoArg.m_Smooth_low = _ipp.GetValue("VFusionFilter",
                    "VFusionSmooth_low", 0.35f);
            }
            else
            {
                // raw data params
                AlgoArg.m_gainUnit = GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_GainUnit);
                // From here on, each missing parameter is logged and yields default(T): 0 for
                // float and double, null for string.
                AlgoArg.m_gainThresh = GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_GainThreshold);

                // Expects the format SaveParams writes, such as "1:0.5:2:", with values separated
                // by colons. A null or empty string leaves FrameGain untouched.
                var gainStr = GetValueFromDataManager<string>(RecordParams.RP_Param_VFusion_Gain);
                if (!string.IsNullOrEmpty(gainStr))
                {
                    // RemoveEmptyEntries drops the empty piece after the trailing colon that
                    // SaveParams appends.
                    var parts = gainStr.Split(new[] {':'}, StringSplitOptions.RemoveEmptyEntries);
                    // Stops at nine entries or at the number of parts, whichever is smaller, so
                    // extra parts are ignored and missing ones leave old values.
                    for (var i = 0; i < FrameGain.Length && i < parts.Length; i++)
                    {
                        // Parsed with the invariant culture to match how SaveParams formats the
                        // numbers. A malformed part throws FormatException.
                        FrameGain[i] = float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                    }
                }

                // No smart-focus branch here: the single stored pair is whatever stretch pair
                // SaveParams wrote.
                AlgoArg.m_grayStretchLeftYZ = GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_GrayStrectchLeftYZ);
                AlgoArg.m_grayStretchRightYZ = GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_GrayStrectchRightYZ);
                if (isOTVF)
                {
                    // Uses the bool overload so the override applies only when the key is found. A
                    // missing key is still logged by the helper.
                    if (GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_GrayStrectchLeftYZ_OTVF, out var stretchLZ))
                    {
                        AlgoArg.m_grayStretchLeftYZ = stretchLZ;
                    }

                    if (GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_GrayStrectchRightYZ_OTVF, out var stretchRZ))
                    {
                        AlgoArg.m_grayStretchRightYZ = stretchRZ;
                    }
                }
                
                AlgoArg.m_spliceFactor1 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_SpliceFactor1);
                AlgoArg.m_spliceFactor2 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_SpliceFactor2);
                
                AlgoArg.m_zXTiltSdQz1 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_XTiltSdQz1);
                AlgoArg.m_zXTiltSdQz2 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_XTiltSdQz2);
                AlgoArg.m_zXTiltSdQz3 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_XTiltSdQz3);

                AlgoArg.m_zDTiltSdQz1 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_DTiltSdQz1);
                AlgoArg.m_zDTiltSdQz2 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_DTiltSdQz2);
                AlgoArg.m_zDTiltSdQz3 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_DTiltSdQz3);

                AlgoArg.m_zXFocusSdQz1 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_XFocusSdQz1);
                AlgoArg.m_zXFocusSdQz2 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_XFocusSdQz2);
                AlgoArg.m_zXFocusSdQz3 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_XFocusSdQz3);

                AlgoArg.m_zDFocusSdQz1 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_DFocusSdQz1);
                AlgoArg.m_zDFocusSdQz2 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_DFocusSdQz2);
                AlgoArg.m_zDFocusSdQz3 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_DFocusSdQz3);

                AlgoArg.m_zMFocusSdQz1 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_MFocusSdQz1);
                AlgoArg.m_zMFocusSdQz2 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_MFocusSdQz2);
                AlgoArg.m_zMFocusSdQz3 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_MFocusSdQz3);

                AlgoArg.m_zoneEndDepth1 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth1);
                AlgoArg.m_zoneEndDepth2 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth2);
                AlgoArg.m_zoneEndDepth3 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth3);
                AlgoArg.m_zoneEndDepth4 = GetValueFromDataManager<double>(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth4);
                
                // Null if the parameter is missing, unlike the resource path, which falls back to
                // "Mean".
                AlgoArg.m_method = GetValueFromDataManager<string>(RecordParams.RP_Param_VFusion_Method);
                AlgoArg.m_Motion_max = GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_Motion_max);
                AlgoArg.m_Smooth_high = GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_Smooth_high);
                AlgoArg.m_Smooth_low = GetValueFromDataManager<float>(RecordParams.RP_Param_VFusion_Smooth_low);
            }
        }

        /// <summary>
        /// Returns whether either store held the parameter. The category is fixed to the fusion
        /// category for every lookup.
        /// </summary>
        private Boolean GetValueFromDataManager<T>(RecordParams paramName, out T paramVal)
        {
            const ParamCategoryEnum catelog = ParamCategoryEnum.CATE_VFUSION_PARAM;
            paramVal = default(T);

            // The || short-circuits, so _render is queried only when _output lacks the key. A hit
            // in _output wins.
            var ret = _output.TryGetParameter(catelog, paramName, out paramVal) ||
                      _render.TryGetParameter(catelog, paramName, out paramVal);
            if (!ret)
            {
                Logger.WriteLineError("VFusion Failed to get param {0}<{1}>", paramName, (int) paramName);
            }

            return ret;
        }

        /// <summary>
        /// Same lookup as the bool overload, but a miss yields default(T) after logging, so callers
        /// cannot tell a miss from a stored default value.
        /// </summary>
        private T GetValueFromDataManager<T>(RecordParams paramName)
        {
            const ParamCategoryEnum catelog = ParamCategoryEnum.CATE_VFUSION_PARAM;
            T paramVal = default(T);

            var ret = _output.TryGetParameter(catelog, paramName, out paramVal) ||
                      _render.TryGetParameter(catelog, paramName, out paramVal);
            if (!ret)
            {
                Logger.WriteLineError("VFusion Failed to get param {0}<{1}>", paramName, (int) paramName);
            }

            return paramVal;
        }

        /// <summary>
        /// Writes every value that the stored-parameter path of Update reads, except the OTVF pair.
        /// If Update ran with isOTVF, the stretch values saved here already include the overrides.
        /// </summary>
        public void SaveParams()
        {
            SetParameter(RecordParams.RP_Param_VFusion_GainUnit, AlgoArg.m_gainUnit);
            SetParameter(RecordParams.RP_Param_VFusion_GainThreshold, AlgoArg.m_gainThresh);

            // Each gain is followed by a colon, so nine entries give nine separators. For example,
            // {1, 0.5, 0, …} becomes "1:0.5:0:…:0:".
            SetParameter(RecordParams.RP_Param_VFusion_Gain,
                FrameGain.Aggregate(string.Empty,
                    (s, f) => s + f.ToString(CultureInfo.InvariantCulture) + ":"));

            SetParameter(RecordParams.RP_Param_VFusion_GrayStrectchLeftYZ, AlgoArg.m_grayStretchLeftYZ);
            SetParameter(RecordParams.RP_Param_VFusion_GrayStrectchRightYZ, AlgoArg.m_grayStretchRightYZ);
            SetParameter(RecordParams.RP_Param_VFusion_SpliceFactor1, AlgoArg.m_spliceFactor1);
            SetParameter(RecordParams.RP_Param_VFusion_SpliceFactor2, AlgoArg.m_spliceFactor2);

            SetParameter(RecordParams.RP_Param_VFusion_Xre_XTiltSdQz1, AlgoArg.m_zXTiltSdQz1);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_XTiltSdQz2, AlgoArg.m_zXTiltSdQz2);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_XTiltSdQz3, AlgoArg.m_zXTiltSdQz3);

            SetParameter(RecordParams.RP_Param_VFusion_Xre_DTiltSdQz1, AlgoArg.m_zDTiltSdQz1);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_DTiltSdQz2, AlgoArg.m_zDTiltSdQz2);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_DTiltSdQz3, AlgoArg.m_zDTiltSdQz3);

            SetParameter(RecordParams.RP_Param_VFusion_Xre_XFocusSdQz1, AlgoArg.m_zXFocusSdQz1);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_XFocusSdQz2, AlgoArg.m_zXFocusSdQz2);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_XFocusSdQz3, AlgoArg.m_zXFocusSdQz3);

            SetParameter(RecordParams.RP_Param_VFusion_Xre_DFocusSdQz1, AlgoArg.m_zDFocusSdQz1);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_DFocusSdQz2, AlgoArg.m_zDFocusSdQz2);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_DFocusSdQz3, AlgoArg.m_zDFocusSdQz3);

            SetParameter(RecordParams.RP_Param_VFusion_Xre_MFocusSdQz1, AlgoArg.m_zMFocusSdQz1);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_MFocusSdQz2, AlgoArg.m_zMFocusSdQz2);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_MFocusSdQz3, AlgoArg.m_zMFocusSdQz3);

            SetParameter(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth1, AlgoArg.m_zoneEndDepth1);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth2, AlgoArg.m_zoneEndDepth2);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth3, AlgoArg.m_zoneEndDepth3);
            SetParameter(RecordParams.RP_Param_VFusion_Xre_ZoneEndDepth4, AlgoArg.m_zoneEndDepth4);

            SetParameter(RecordParams.RP_Param_VFusion_Method, AlgoArg.m_method);
            SetParameter(RecordParams.RP_Param_VFusion_Motion_max, AlgoArg.m_Motion_max);
            SetParameter(RecordParams.RP_Param_VFusion_Smooth_high, AlgoArg.m_Smooth_high);
            SetParameter(RecordParams.RP_Param_VFusion_Smooth_low, AlgoArg.m_Smooth_low);
        }

        /// <summary>
        /// Writes to _output and then _render, so either store can satisfy a later lookup.
        /// </summary>
        private void SetParameter<T>(RecordParams name, T value)
        {
            _output.SetParameter(name, value);
            _render.SetParameter(name, value);
        }

        /// <summary>
        /// Stores the current stretch pair under the OTVF keys, which the isOTVF branches of Update
        /// read back as overrides.
        /// </summary>
        public void SaveOtvfParam()
        {
            SetParameter(RecordParams.RP_Param_VFusion_GrayStrectchLeftYZ_OTVF, AlgoArg.m_grayStretchLeftYZ);
            SetParameter(RecordParams.RP_Param_VFusion_GrayStrectchRightYZ_OTVF, AlgoArg.m_grayStretchRightYZ);
        }
    }
}
