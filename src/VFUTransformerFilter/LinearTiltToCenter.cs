/*
 * Builds, for every destination cell, the fractional source beam and sample it reads from, then
 * packs those positions into integer address and interpolation-factor tables held by _mapHelper.
 * CalcPosition first computes a source sample index and a lateral drift once per destination row,
 * from the row's depth and the tilt angle, and stores them in two rented arrays. One of three
 * per-beam mappers, chosen by OtvfStrategy, then searches the source beam positions for each
 * cell's shifted lateral position. Each mapper also records in m_nullList where each beam's valid
 * run ends. The rented arrays persist between calls and are returned on disposal.
 */
using System;
using System.Linq;
using Alsaren.Core;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Utilities;
using Alsaren.ProcessUnits.GraphLib.Mapping;

namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    /// <summary>
    /// 线阵偏转到中心的位置变换实现
    /// </summary>
    internal class LinearTiltToCenter : TiltToCenter
    {
        /// <summary>
        /// Source sample index per destination row, or -1 when the row's depth lies beyond the
        /// source data; rented from ArrayCache with one slot per destination row.
        /// </summary>
        double[] _samplePos;
        /// <summary>
        /// Lateral drift per destination row (depth times the tilt tangent), or -1 where _samplePos
        /// is -1; rented and returned together with _samplePos.
        /// </summary>
        double[] _beamPosDiff;
        protected override void OnDisposed()
        {
            base.OnDisposed();
            // Length zero hands both arrays back to ArrayCache and clears the fields, so a
            // disposed instance holds no rented buffers.
            ResizeIf(0);
        }

        /// <summary>
        /// A nonzero length rents new arrays only when none are held at that size.
        /// </summary>
        void ResizeIf(int length)
        {
            // A held pair of a different size is returned before anything is rented, so the fields
            // never keep arrays of a stale length; both arrays are swapped as a pair.
            if (_samplePos != null && _samplePos.Length != length)
            {
                ArrayCache.Double.Return(_samplePos);
                ArrayCache.Double.Return(_beamPosDiff);
                _samplePos = _beamPosDiff = null;
            }
            // With length zero this is skipped and both fields stay null, which is how disposal
            // releases them.
            if (length > 0 && _samplePos == null)
            {
                _samplePos = ArrayCache.Double.Rent(length);
                _beamPosDiff = ArrayCache.Double.Rent(length);
            }
        }

        /// <summary>
        /// 计算位置变换
        /// </summary>
        /// <param name="input">输入ScanConvert过程中的map对象(包含了原始数据的映射表和深度范围)</param>
        /// <param name="output">输出ScanConvert过程中的map对象(包含了ScanConvert后的数据的映射表)</param>
        public override void CalcPosition(IBeamsMap input, ICenterPositionMap output, bool isCurveNeedleEnhance)
        {
            // The casts need the concrete map types; any other implementation of the interfaces
            // throws InvalidCastException here.
            var inputPos = (BeamsMap)input;
            var outputPos = (CenterPositionMap)output;
            m_dstBeamNum = outputPos.GetBeamNum();
            m_dstSampleNum = outputPos.GetVertSize();
            double startDepth = inputPos.GetDepthStart();
            double endDepth = inputPos.GetDepthEnd();
            m_srcBeamNum = inputPos.GetBeamNum();
            m_srcSampleNum = inputPos.GetVertSize();

            // Depth span covered by one source sample; for example, depths 10 to 50 over 400
            // samples give 0.1.
            double oriSize = (endDepth - startDepth) / m_srcSampleNum;

            // One map entry per destination cell, laid out beam-major: the entry index is sample +
            // beam * m_dstSampleNum.
            _mapHelper.Allocate(m_dstSampleNum * m_dstBeamNum);
            // Cleared on each call because the mappers append one entry per destination beam.
            m_nullList.Clear();
            double steerAngle = inputPos.GetSteerAngle();
            // 对重投影来说，偏转角是otvf的倾斜角
            var emitTilt = OtvfStrategy == OTVFStrategy.OTVF2
                ? OtvfTilt
                : steerAngle;
            // OTVF2 uses OtvfTilt for the row geometry, while the other strategies use the beams'
            // steer angle; both the cosine and the tangent come from this one angle.
            double cosSteerAngle = Math.Cos(emitTilt);
            double tanSteerAngle = Math.Tan(emitTilt);
            // Both per-row arrays need one slot per destination row; they are reused when the size
            // is unchanged.
            ResizeIf(m_dstSampleNum);
            for (int row = 0; row < m_dstSampleNum; ++row)
            {
                // Only column 0 is queried, so every beam in a row shares this row's depth.
                output.Find(row, 0, out double fixX, out _);

                //计算出任意深度的半径，再根据深度换算出比例
                double radius = fixX / cosSteerAngle;
                // The depth along the tilted line is the vertical depth divided by the cosine,
                // counted from startDepth in sample steps. Example: startDepth 10, oriSize 0.1,
                // tilt 0.2 rad and fixX 30 give a radius of 30.61 and an index of 206.10.
                double srcSampleIdx = Math.Abs(radius - startDepth) / oriSize;//相对第一行数据的比例
                double da;
                // An index equal to m_srcSampleNum still passes here; the bounds check at the end
                // of CalcPosition rejects it.
                if (srcSampleIdx <= m_srcSampleNum)
                {
                    // Continuing the example, 30 * tan(0.2) ≈ 6.08 is how far across the tilted
                    // line has drifted at this depth.
                    da = fixX * tanSteerAngle;
                }
                else
                {
                    // -1 flags the row as lying beyond the source, and the mappers treat any
                    // negative index as having no source.
                    srcSampleIdx = -1;
                    da = -1;
                }
                _samplePos[row] = srcSampleIdx;
                _beamPosDiff[row] = da;
            }

            // Each mapper fills _mapHelper's beam and sample position maps with fractional source
            // indices, or with -1f where there is no source.
            switch(OtvfStrategy)
            {
                case OTVFStrategy.OTVF0:
                    UpdatePosMaps(outputPos, _samplePos, tanSteerAngle, _beamPosDiff, inputPos);
                    break;
                case OTVFStrategy.OTVF1:
                    UpdatePosMaps_OTVF1(outputPos, _samplePos, tanSteerAngle, _beamPosDiff, inputPos);
                    break;
                // Any strategy other than OTVF0 and OTVF1 takes the OTVF2 mapping.
                default:
                    UpdatePosMaps_OTVF2(outputPos, _samplePos, tanSteerAngle, _beamPosDiff, inputPos);
                    break;
            }

            // 设置addr和factor
            for (int row = 0; row < m_dstBeamNum * m_dstSampleNum; row++)
            {
                // Despite its name, row runs over every cell of the map, not over rows.
                float beam = _mapHelper.m_beamPosMap[row] - 1, sample = _mapHelper.m_samplePosMap[row] - 1;
                // Strict bounds keep one cell of margin on each side, so the neighbours the
                // interpolation reads stay inside the map. Positions are shifted down by one
                // first. The limits are checked against the source beam and sample counts.
                if (beam > 0 && sample > 0 && beam < m_srcBeamNum - 3 && sample < m_srcSampleNum - 3)
                {
                    // The integer beam goes in the high 16 bits and the integer sample in the low
                    // 16 bits; for example, beam 4.75 and sample 9.5 give 4<<16 | 9 = 262153.
                    _mapHelper.m_adressImg[row] = ((int)beam) << 16 | ((int)sample);
                    // Fractional parts are quantised to sixteenths (0 to 15) and packed the same
                    // way: 0.75 and 0.5 give 12<<16 | 8 = 786440. Cells outside the bounds leave
                    // m_factorImg unchanged.
                    _mapHelper.m_factorImg[row] = (((int)((beam - (int)beam) * 16)) << 16 | ((int)((sample - (int)sample) * 16)));
                }
                else if (_mapHelper.m_beamPosMap[row] != -1f && _mapHelper.m_samplePosMap[row] != -1f)
                {
                    // A cell that has a source position but sits too close to the edge gets
                    // address 0 rather than the -1 no-data marker.
                    _mapHelper.m_adressImg[row] = 0;
                }
                else
                {
                    // Cells a mapper marked -1f land here, because the shift makes them -2, which
                    // fails the bounds check.
                    _mapHelper.m_adressImg[row] = -1;
                }
            }
        }

        /// <summary>
        /// Maps each destination beam down its samples until the first cell without a source, then
        /// marks the rest of that beam empty. The search index carries over from sample to sample,
        /// so each search starts at the previous cell's bracket.
        /// </summary>
        void UpdatePosMaps(CenterPositionMap outputPos, double[] samplePos, double tanSteerAngle, double[] beamPosDiff, BeamsMap inputPos)
        {
            for (int beam = 0; beam < m_dstBeamNum; ++beam)
            {
                // The second out value at row 0 is taken as this destination beam's lateral
                // position.
                outputPos.Find(0, beam, out _, out double fixX);
                int nullStart = -1;
                int beamIdx = beam;
                // Clamping to m_srcBeamNum - 2 keeps beamIdx + 1 a valid source beam for the
                // bracket.
                if (beamIdx >= m_srcBeamNum - 1)
                    beamIdx = m_srcBeamNum - 2;//最后一个坐标是纵向超声波中点，单值不插值
                int sample = 0;
                for (; sample < m_dstSampleNum; ++sample)
                {
                    var validSrcOfDst = true;
                    double srcSampleIdx = samplePos[sample];
                    if (srcSampleIdx < 0)
                        validSrcOfDst = false;
                    var validDstOfSrc = false;
                    double srcBeamIdx = 0;
                    if (validSrcOfDst)
                    {
                        // The lateral position is moved back by the row's drift, so deeper rows
                        // land further across the source beams.
                        double srcDa = -beamPosDiff[sample] + fixX;//当前possample+原坐标下的beamdiff
                        // 通过横坐标和纵坐标的索引插值方式索引变换前坐标点(线性时纵坐标为恒等变换得到的)
                        while (0 <= beamIdx && beamIdx <= m_srcBeamNum - 2)
                        {
                            // The walk moves one beam at a time toward srcDa, treating source
                            // positions as increasing with index. Leaving the range [0,
                            // m_srcBeamNum - 2] ends the loop with validDstOfSrc still false.
                            inputPos.Find(beamIdx, out double leftX);
                            inputPos.Find(beamIdx + 1, out double rightX);
                            // Within 1E-5 of either bracket end, the exact beam index is used
                            // instead of interpolating.
                            if (Math.Abs(srcDa - leftX) < 1E-5)
                            {
                                srcBeamIdx = beamIdx;
                                validDstOfSrc = true;
                                break;
                            }
                            else if (Math.Abs(srcDa - rightX) < 1E-5)
                            {
                                srcBeamIdx = beamIdx + 1;
                                validDstOfSrc = true;
                                break;
                            }
                            else if (srcDa > rightX)
                            {
                                beamIdx++;
                            }
                            else if (srcDa < leftX)
                            {
                                beamIdx--;
                            }
                            else
                            {
                                // 线性插值
                                srcBeamIdx = beamIdx + (srcDa - leftX) / (rightX - leftX);
                                // For the interpolated case, leftX 3.0 at beam 3, rightX 3.5 and
                                // srcDa 3.3 give 3 + 0.3 / 0.5 = 3.6.
                                validDstOfSrc = true;
                                break;
                            }
                        }
                    }

                    if (validSrcOfDst & validDstOfSrc)
                    {
                        _mapHelper.m_samplePosMap[sample + beam * m_dstSampleNum] = (float)srcSampleIdx;
                        _mapHelper.m_beamPosMap[sample + beam * m_dstSampleNum] = (float)srcBeamIdx;
                        nullStart = sample;
                    }
                    else
                    {
                        // The first cell without a source ends this beam's search; the loop below
                        // fills it and every later sample with -1f.
                        break;
                    }
                }

                for (; sample < m_dstSampleNum; sample++)
                {
                    _mapHelper.m_samplePosMap[sample + beam * m_dstSampleNum] = -1f;
                    _mapHelper.m_beamPosMap[sample + beam * m_dstSampleNum] = -1f;
                }
                // nullStart becomes the first sample after the last valid one, or 0 when no sample
                // was valid.
                nullStart += 1;//下一行第一个beam不做插值处理

                // One entry per destination beam, added in beam order.
                m_nullList.Add(new NullList(beam, nullStart));
            }
        }

        /// <summary>
        /// Runs the same search as UpdatePosMaps, but srcDa is also shifted by Focus times the
        /// steer-angle tangent, and every sample is visited. An invalid cell is marked -1f and the
        /// search restarts from the beam's starting bracket, so valid cells may follow invalid
        /// ones.
        /// </summary>
        void UpdatePosMaps_OTVF1(CenterPositionMap outputPos, double[] samplePos, double tanSteerAngle, double[] beamPosDiff, BeamsMap inputPos)
        {
            for (int beam = 0; beam < m_dstBeamNum; ++beam)
            {
                outputPos.Find(0, beam, out _, out double fixX);

                var beamIdx = beam;
                if (beamIdx >= m_srcBeamNum - 1)
                    beamIdx = m_srcBeamNum - 2;//最后一个坐标是纵向超声波中点，单值不插值
                int nullStart = -1;
                for (int sample = 0; sample < m_dstSampleNum; ++sample)
                {
                    var validSrcOfDst = true;
                    double srcSampleIdx = samplePos[sample];
                    if (srcSampleIdx < 0)
                        validSrcOfDst = false;
                    var validDstOfSrc = false;

                    double srcBeamIdx = 0;
                    if (validSrcOfDst)
                    {
                        // This shift is the same for every cell in the call.
                        double src = Focus * tanSteerAngle;
                        double srcExAxisDistance = src;
                        double srcDa = -beamPosDiff[sample] + fixX + srcExAxisDistance;
                        // 通过横坐标和纵坐标的索引插值方式索引变换前坐标点(线性时纵坐标为恒等变换得到的)
                        while (0 <= beamIdx && beamIdx <= m_srcBeamNum - 2)
                        {
                            inputPos.Find(beamIdx, out double leftX);
                            inputPos.Find(beamIdx + 1, out double rightX);
                            if (Math.Abs(srcDa - leftX) < 1E-5)
                            {
                                srcBeamIdx = beamIdx;
                                validDstOfSrc = true;
                                break;
                            }
                            else if (Math.Abs(srcDa - rightX) < 1E-5)
                            {
                                srcBeamIdx = beamIdx + 1;
                                validDstOfSrc = true;
                                break;
                            }
                            else if (srcDa > rightX)
                            {
                                beamIdx++;
                            }
                            else if (srcDa < leftX)
                            {
                                beamIdx--;
                            }
                            else
                            {
                                srcBeamIdx = beamIdx + (srcDa - leftX) / (rightX - leftX);
                                validDstOfSrc = true;
                                break;
                            }
                        }
                    }

                    if (validSrcOfDst && validDstOfSrc)
                    {
                        _mapHelper.m_samplePosMap[sample + beam * m_dstSampleNum] = (float)srcSampleIdx;
                        _mapHelper.m_beamPosMap[sample + beam * m_dstSampleNum] = (float)srcBeamIdx;
                        nullStart = sample;
                    }
                    else
                    {
                        _mapHelper.m_samplePosMap[sample + beam * m_dstSampleNum] = -1f;
                        _mapHelper.m_beamPosMap[sample + beam * m_dstSampleNum] = -1f;
                        // A failed search leaves beamIdx outside the range; without this reset,
                        // the next sample's loop would exit at once.
                        beamIdx = Math.Min(beam, m_srcBeamNum - 2);
                    }
                }
                // nullStart is one past the last valid sample in the beam, even when invalid cells
                // come before it.
                nullStart += 1;//下一行第一个beam不做插值处理
                m_nullList.Add(new NullList(beam, nullStart));
            }
        }

        /// <summary>
        /// Works like UpdatePosMaps_OTVF1, except the constant shift is OtvfOffset and the per-row
        /// drift in beamPosDiff was computed from OtvfTilt.
        /// </summary>
        void UpdatePosMaps_OTVF2(CenterPositionMap outputPos, double[] samplePos, double tanSteerAngle, double[] beamPosDiff, BeamsMap inputPos)
        {
            for (int beam = 0; beam < m_dstBeamNum; ++beam)
            {
                outputPos.Find(0, beam, out _, out double fixX);

                var beamIdx = beam;
                if (beamIdx >= m_srcBeamNum - 1)
                    beamIdx = m_srcBeamNum - 2;//最后一个坐标是纵向超声波中点，单值不插值
                int nullStart = -1;
                for (int sample = 0; sample < m_dstSampleNum; ++sample)
                {
                    var validSrcOfDst = true;
                    double srcSampleIdx = samplePos[sample];
                    if (srcSampleIdx < 0)
                        validSrcOfDst = false;
                    var validDstOfSrc = false;

                    double srcBeamIdx = 0;
                    if (validSrcOfDst)
                    {
                        double srcExAxisDistance = OtvfOffset;
                        double srcDa = -beamPosDiff[sample] + fixX + srcExAxisDistance;
                        // 通过横坐标和纵坐标的索引插值方式索引变换前坐标点(线性时纵坐标为恒等变换得到的)
                        while (0 <= beamIdx && beamIdx <= m_srcBeamNum - 2)
                        {
                            inputPos.Find(beamIdx, out double leftX);
                            inputPos.Find(beamIdx + 1, out double rightX);
                            if (Math.Abs(srcDa - leftX) < 1E-5)
                            {
                                srcBeamIdx = beamIdx;
                                validDstOfSrc = true;
                                break;
                            }
                            else if (Math.Abs(srcDa - rightX) < 1E-5)
                            {
                                srcBeamIdx = beamIdx + 1;
                                validDstOfSrc = true;
                                break;
                            }
                            else if (srcDa > rightX)
                            {
                                beamIdx++;
                            }
                            else if (srcDa < leftX)
                            {
                                beamIdx--;
                            }
                            else
                            {
                                srcBeamIdx = beamIdx + (srcDa - leftX) / (rightX - leftX);
                                validDstOfSrc = true;
                                break;
                            }
                        }
                    }

                    if (validSrcOfDst && validDstOfSrc)
                    {
                        _mapHelper.m_samplePosMap[sample + beam * m_dstSampleNum] = (float)srcSampleIdx;
                        _mapHelper.m_beamPosMap[sample + beam * m_dstSampleNum] = (float)srcBeamIdx;
                        nullStart = sample;
                    }
                    else
                    {
                        _mapHelper.m_samplePosMap[sample + beam * m_dstSampleNum] = -1f;
                        _mapHelper.m_beamPosMap[sample + beam * m_dstSampleNum] = -1f;
                        beamIdx = Math.Min(beam, m_srcBeamNum - 2);
                    }
                }
                nullStart += 1;//下一行第一个beam不做插值处理
                m_nullList.Add(new NullList(beam, nullStart));
            }
        }

    }
}
