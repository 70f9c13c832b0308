/*
 * Builds, for every pixel of the output grid, the fractional source beam and source sample it
 * reads from, given a steer or OTVF tilt, and packs those positions into integer addresses and
 * weights in sixteenths. CalcPosition picks one of three paths: a separate needle routine when its
 * flag is set, or else a route chosen by the probe kind and by OtvfStrategy. The probe kind is
 * fixed by the constructor from the probe name. All routes fill _mapHelper's sample and beam maps
 * in beam-major order and append one NullList per output beam. They share the rented buffers sized
 * through ResizeIf, and each ends with the same packing pass.
 */
using System;
using Alsaren.Infrastructure.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    class ConvexTiltToCenter : TiltToCenter
    {
        /// <summary>
        /// One value per output depth: the fractional source sample reached along the tilted line,
        /// and the angular shift of that point from the line's start. Both are -1 when the sample
        /// lies past the source range. They are filled once per CalcPosition call and read by the
        /// curve routes and the phased linear route.
        /// </summary>
        private Double[] _samplePosV;
        private Double[] _anglePosV;

        /// <summary>
        /// One value per output pixel, laid out as sample + beam × m_dstSampleNum. They carry the
        /// first pass of the OTVF and intp routes into their second pass.
        /// </summary>
        private Double[] _samplePosV_otvf;
        private Double[] _anglePosV_otvf;
        
        /// <summary>
        /// Decides between the curve and phased branches of CalcPosition, and is fixed at
        /// construction.
        /// </summary>
        private ProbeType _probeType;

        /// <summary>
        /// A name beginning with "Sector" selects the phased branch and every other name the curve
        /// branch. A null name makes StartsWith throw.
        /// </summary>
        public ConvexTiltToCenter(String probeName)
        {
            if (probeName.StartsWith("Sector"))
            {
                _probeType = ProbeType.Phased;
            }
            else
            {
                _probeType = ProbeType.Curve;
            }
        }

        /// <summary>
        /// ResizeIf with zero lengths returns any held pair and rents nothing, so after this call
        /// all four buffers are back in ArrayCache.
        /// </summary>
        protected override void OnDisposed()
        {
            base.OnDisposed();
            ResizeIf(0, 0);
        }

        /// <summary>
        /// Keeps the rented buffers sized to len1 and len2, and a length of zero leaves the pair
        /// unrented. Arrays that already exist are handed back only when their length differs, and
        /// a fresh pair is rented only when none is held and the length is positive.
        /// </summary>
        private void ResizeIf(Int32 len1, Int32 len2)
        {
            if (this._samplePosV != null && this._samplePosV.Length != len1)
            {
                ArrayCache.Double.Return(this._samplePosV);
                ArrayCache.Double.Return(this._anglePosV);
                this._samplePosV = null; this._anglePosV = null;
            }

            if (len1 > 0 && this._samplePosV == null)
            {
                this._samplePosV = ArrayCache.Double.Rent(len1);
                this._anglePosV = ArrayCache.Double.Rent(len1);
            }

            if (this._samplePosV_otvf != null && this._samplePosV_otvf.Length != len2)
            {
                ArrayCache.Double.Return(this._samplePosV_otvf);
                ArrayCache.Double.Return(this._anglePosV_otvf);
                this._samplePosV_otvf = null; this._anglePosV_otvf = null;
            }

            if (len2 > 0 && this._samplePosV_otvf == null)
            {
                this._samplePosV_otvf = ArrayCache.Double.Rent(len2);
                this._anglePosV_otvf = ArrayCache.Double.Rent(len2);
            }
        }

        /// <summary>
        /// Fills _mapHelper with the source position of every output pixel and writes -1 into both
        /// maps for pixels with no source. Apart from the needle routine, each route appends one
        /// NullList per output beam. Its count is one past the last mapped sample of that beam, or
        /// zero when none is mapped.
        /// </summary>
        public override void CalcPosition(IBeamsMap input, ICenterPositionMap output, Boolean isCurveNeedleEnhance)
        {
            // The needle flag bypasses both the probe kind and the OTVF strategy.
            // CalcPositionForNeedleCurve does its own setup and packing.
            if (isCurveNeedleEnhance)
            {
                this.CalcPositionForNeedleCurve(input, output);
                return;
            }
            else
            {
                BeamsMap si = (BeamsMap)input;
                CenterPositionMap so = (CenterPositionMap)output;
                // The inherited size fields are overwritten on every call, and every loop below,
                // including the packing pass, takes its bounds from them.
                this.m_dstBeamNum = so.GetBeamNum();
                this.m_dstSampleNum = so.GetVertSize();

                double inDepthStart = si.GetDepthStart();
                double inDepthEnd = si.GetDepthEnd();

                this.m_srcBeamNum = si.GetBeamNum();
                this.m_srcSampleNum = si.GetVertSize();

                // Depth covered by one source sample. Example: a source depth range of 0 to 100
                // with 201 samples gives 0.5, so a path length of 10 becomes sample 20.
                double deltaDepthSrc = (inDepthEnd - inDepthStart) / (this.m_srcSampleNum - 1);//计算源图像采样间隔

                // Allocate and Clear run before any route writes. The maps are then sized for this
                // grid, and m_nullList ends with exactly one entry per output beam from this call
                // only.
                this._mapHelper.Allocate(this.m_dstSampleNum * this.m_dstBeamNum);
                this.m_nullList.Clear();

                double r = -so.GetOrigoZ();//生成的图的圆心半径
                double tilt = si.GetSteerAngle();

                double angleTilt;
                // Under the OTVF strategy the geometry uses OtvfTilt in place of the steer angle
                // that the source map reports. Every other strategy uses the steer angle.
                if(OtvfStrategy == Alsaren.DataManager.Infrastructure.OTVFStrategy.OTVF)
                {
                    angleTilt = OtvfTilt;
                }else
                {
                    angleTilt = tilt;
                }

                // r·sin and r·cos of the tilt are reused by the depth and angle formulas below.
                // They work together with r2, which in this method is twice r.
                double sinTilt_r = r * Math.Sin(angleTilt);
                double cosTilt_r = r * Math.Cos(angleTilt);

                double cosTilt_rSquare = cosTilt_r * cosTilt_r;
                double r2 = 2 * r;
                // The first pair gets one slot per depth and the second pair one slot per pixel.
                // ResizeIf keeps arrays whose lengths are unchanged, so repeated calls on the same
                // grid rent nothing new.
                this.ResizeIf(this.m_dstSampleNum, this.m_dstSampleNum * this.m_dstBeamNum);
                // The phased linear path reads these per-depth values too.
                if (_probeType == ProbeType.Curve || OtvfStrategy != Alsaren.DataManager.Infrastructure.OTVFStrategy.intp)
                {
                    for (int ir = 0; ir < this.m_dstSampleNum; ++ir)
                    {
                        double depthPos, angle;
                        // The depth of each output row is read from beam 0, so these per-depth
                        // values are shared by every beam at the same sample index.
                        so.Find(ir, 0, out depthPos, out angle);

                        // This is the distance s along a line that leaves the radius-r arc at the
                        // tilt angle and reaches the circle of radius r + depth. It is the
                        // positive root of s² + 2·r·s·cos(tilt) = depth·(2r + depth). Example: r =
                        // 40, depth 10 and tilt 0 give √2500 − 40 = 10, the depth itself.
                        double inSamplePos = (Math.Sqrt(cosTilt_rSquare + depthPos * (r2 + depthPos)) - cosTilt_r);
                        // Converted to a fractional source sample index. Math.Abs makes a distance
                        // short of the source start count the same as one the same amount beyond
                        // it.
                        inSamplePos = Math.Abs(inSamplePos - inDepthStart) / deltaDepthSrc;

                        double inAnglePos;
                        // Only positions up to m_srcSampleNum get an angle. Larger ones mark the
                        // depth with -1 in both arrays, and later routes read that as unmapped.
                        if (inSamplePos <= this.m_srcSampleNum)
                        {
                            // By the law of sines, the angle at the point is asin(r·sin(tilt)/(r +
                            // depth)). Subtracting the tilt gives minus the central angle between
                            // the point and the line's start on the arc. Example: r = 40, depth 40
                            // and tilt 30° give asin(0.25) ≈ 14.48°, so about −15.52° is stored.
                            inAnglePos = Math.Asin(sinTilt_r / (r + depthPos));

                            inAnglePos -= angleTilt;
                        }
                        else
                        {
                            inSamplePos = -1;
                            inAnglePos = -1;
                        }

                        this._samplePosV[ir] = inSamplePos;
                        this._anglePosV[ir] = inAnglePos;
                    }
                }
                // Curve probes take one of the three strategy branches below. Phased probes go to
                // the else branch, where any strategy other than intp takes the linear route.
                if (_probeType == ProbeType.Curve)
                {
                    if(OtvfStrategy == Alsaren.DataManager.Infrastructure.OTVFStrategy.OTVF)
                    {
                        // First pass of the OTVF route; here ir runs over output beams and ib over
                        // samples. Each pixel gets a source sample from its own depth and an angle
                        // from the per-depth shift plus the pixel's own angle. It is cut to -1
                        // when it lies beyond the source range or outside the angle limit.
                        for (int ir = 0; ir < this.m_dstBeamNum; ++ir)
                        {
                            for (int ib = 0; ib < this.m_dstSampleNum; ++ib)
                            {
                                double depthPosOtvf, angleOtvf;
                                so.Find(ib, ir, out depthPosOtvf, out angleOtvf);

                                // Two values supply the angle limits: beam 0's angle at this
                                // depth, and the last beam's angle at sample 0. The sign of the
                                // tilt decides which one applies.
                                double depthPos, angle;
                                so.Find(ib, 0, out depthPos, out angle);

                                double depthPos_m, angle_m;
                                so.Find(0, m_dstBeamNum - 1, out depthPos_m, out angle_m);

                                double otvfOffset = OtvfOffset;

                                // _anglePosV is indexed by sample, so every beam at one depth
                                // shares the same shift and only angleOtvf differs.
                                double inAnglePos = this._anglePosV[ib] + angleOtvf;

                                // Same line-to-circle distance as in the per-depth pass, but taken
                                // from this pixel's own depth rather than from beam 0's.
                                double depthOtvf = (Math.Sqrt(cosTilt_rSquare + depthPosOtvf * (r2 + depthPosOtvf)) - cosTilt_r);
                                double inSamplePos = Math.Abs(depthOtvf - inDepthStart) / deltaDepthSrc;

                                // The angle is saved before the limit test and is stored even when
                                // the sample position becomes -1. The second pass skips such
                                // pixels by their sample value.
                                double _inAnglePos = inAnglePos;

                                // With a negative tilt the pixel's angle must exceed beam 0's
                                // angle less OtvfOffset. Otherwise it must stay below the last
                                // beam's angle less OtvfOffset. Both cases also require the sample
                                // position to be within m_srcSampleNum.
                                if (angleTilt < 0)
                                {
                                    double angleLimit = angle - otvfOffset;

                                    if (inSamplePos <= this.m_srcSampleNum && inAnglePos > angleLimit)
                                    {
                                        inSamplePos = Math.Abs(depthOtvf - inDepthStart) / deltaDepthSrc;
                                    }
                                    else
                                    {
                                        inSamplePos = -1;
                                    }
                                }
                                else
                                {
                                    double angleLimit = angle_m - otvfOffset;

                                    if (inSamplePos <= this.m_srcSampleNum && inAnglePos < angleLimit)
                                    {
                                        inSamplePos = Math.Abs(depthOtvf - inDepthStart) / deltaDepthSrc;
                                    }
                                    else
                                    {
                                        inSamplePos = -1;
                                    }
                                }

                                // Beam-major layout: the pixel at sample ib of beam ir sits at ib
                                // + ir × m_dstSampleNum, the same layout the _mapHelper maps use.
                                this._samplePosV_otvf[ib + ir * this.m_dstSampleNum] = inSamplePos;
                                this._anglePosV_otvf[ib + ir * this.m_dstSampleNum] = _inAnglePos;
                            }
                        }

                        //计算插值后的位置
                        for (int ir = 0; ir < this.m_dstBeamNum; ir++)
                        {
                            double angleLeft, angleRight;
                            so.Find(0, ir, out angleLeft, out angleRight);

                            // Holds the last sample of this beam that mapped, and becomes a count
                            // after the loop. A beam whose last mapped sample is 37 records 38,
                            // and a beam with none records 0.
                            Int32 GetRadIndex_LN = -1;

                            // The search starts at the source pair whose lower index equals the
                            // output beam, clamped so that j + 1 stays a valid source beam. j then
                            // carries over from sample to sample, so each search resumes where the
                            // previous one ended.
                            int j = ir;
                            if (j >= this.m_srcBeamNum - 1) j = this.m_srcBeamNum - 2;

                            //计算每行中的插值位置
                            for (Int32 ib = 0; ib < this.m_dstSampleNum; ib++)
                            {
                                Boolean isInSide = true;

                                Double sampPos = _samplePosV_otvf[ib + ir * this.m_dstSampleNum];
                                if (sampPos < 0) isInSide = false;

                                Boolean isFound = false;

                                Double rayPos = 0;

                                if (isInSide)
                                {
                                    // OtvfOffset is added back to the stored angle before the
                                    // search among the source beam angles that si.Find returns.
                                    Double rayinAngle = _anglePosV_otvf[ib + ir * this.m_dstSampleNum] + OtvfOffset;

                                    // Walks j up or down until the target lies between source
                                    // beams j and j + 1, which relies on source angles rising with
                                    // index. If j leaves 0 to m_srcBeamNum − 2, the loop ends
                                    // without a match. Because j is not reset, every later sample
                                    // of this beam then fails as well.
                                    for (; j >= 0 && j <= m_srcBeamNum - 2; )
                                    {
                                        Double inAngleLeft = 0, inAngleRight = 0;

                                        si.Find(j, out inAngleLeft);
                                        si.Find(j + 1, out inAngleRight);

                                        // A target within 1E-5 of either bounding angle snaps to
                                        // that beam's integer index.
                                        if (Math.Abs(rayinAngle - inAngleLeft) < 1E-5)
                                        {
                                            rayPos = j;
                                            isFound = true;
                                            break;
                                        }
                                        if (Math.Abs(rayinAngle - inAngleRight) < 1E-5)
                                        {
                                            rayPos = j + 1;
                                            isFound = true;
                                            break;
                                        }

                                        if (rayinAngle > inAngleRight)
                                        {
                                            j++;
                                        }
                                        else if (rayinAngle < inAngleLeft)
                                        {
                                            j--;
                                        }
                                        else
                                        {
                                            // Linear interpolation between the bounding beams.
                                            // Example: angles 0.10 and 0.12 at j = 7 with target
                                            // 0.105 give 7 + 0.005/0.02 = 7.25.
                                            rayPos = j + (rayinAngle - inAngleLeft) / (inAngleRight - inAngleLeft);
                                            isFound = true;
                                            break;
                                        }
                                    }
                                }

                                // A pixel is written only when its sample position was kept and
                                // the search succeeded. Otherwise both maps get -1 and the loop
                                // moves on to the next sample, so this route can leave gaps inside
                                // a beam.
                                if (isInSide & isFound)
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = (Single)sampPos;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = (Single)rayPos;
                                    GetRadIndex_LN = ib;
                                }
                                else
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = -1;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = -1;
                                }
                            }
                            GetRadIndex_LN++;

                            this.m_nullList.Add(new NullList(ir, GetRadIndex_LN));
                        }
                    }
                    else if(OtvfStrategy == Alsaren.DataManager.Infrastructure.OTVFStrategy.intp)
                    {
                        // The intp route repeats the OTVF route with two differences. The offset
                        // is the central angle at depth Focus, derived from the tilt rather than
                        // taken from OtvfOffset. Pixels deeper than Focus also skip the angle
                        // limit.
                        for (int ir = 0; ir < this.m_dstBeamNum; ++ir)
                        {
                            for (int ib = 0; ib < this.m_dstSampleNum; ++ib)
                            {
                                double depthPosOtvf, angleOtvf;
                                so.Find(ib, ir, out depthPosOtvf, out angleOtvf);

                                double depthPos, angle;
                                so.Find(ib, 0, out depthPos, out angle);

                                double depthPos_m, angle_m;
                                so.Find(0, m_dstBeamNum - 1, out depthPos_m, out angle_m);

                                // Same law-of-sines step as in the per-depth pass, taken at depth
                                // Focus: tilt minus asin(r·sin(tilt)/(r + Focus)). At tilt 0 the
                                // offset is 0.
                                double otvfOffset = angleTilt - Math.Asin(sinTilt_r / (r + Focus));

                                double inAnglePos = this._anglePosV[ib] + angleOtvf;

                                double depthOtvf = (Math.Sqrt(cosTilt_rSquare + depthPosOtvf * (r2 + depthPosOtvf)) - cosTilt_r);
                                double inSamplePos = Math.Abs(depthOtvf - inDepthStart) / deltaDepthSrc;

                                double _inAnglePos = inAnglePos;

                                if (angleTilt < 0)
                                {
                                    double angleLimit = angle - otvfOffset;

                                    // Beyond Focus only the sample range matters. At Focus or
                                    // shallower, the pixel must also pass the tilt-dependent angle
                                    // limit.
                                    if (inSamplePos <= this.m_srcSampleNum 
                                        && (depthPosOtvf > Focus || inAnglePos > angleLimit))
                                    {
                                        inSamplePos = Math.Abs(depthOtvf - inDepthStart) / deltaDepthSrc;
                                    }
                                    else
                                    {
                                        inSamplePos = -1;
                                    }
                                }
                                else
                                {
                                    double angleLimit = angle_m - otvfOffset;

                                    if (inSamplePos <= this.m_srcSampleNum 
                                        && (depthPosOtvf > Focus || inAnglePos < angleLimit))
                                    {
                                        inSamplePos = Math.Abs(depthOtvf - inDepthStart) / deltaDepthSrc;
                                    }
                                    else
                                    {
                                        inSamplePos = -1;
                                    }
                                }

                                this._samplePosV_otvf[ib + ir * this.m_dstSampleNum] = inSamplePos;
                                this._anglePosV_otvf[ib + ir * this.m_dstSampleNum] = _inAnglePos;
                            }
                        }

                        //计算插值后的位置
                        for (int ir = 0; ir < this.m_dstBeamNum; ir++)
                        {
                            double angleLeft, angleRight;
                            so.Find(0, ir, out angleLeft, out angleRight);

                            Int32 GetRadIndex_LN = -1;

                            int j = ir;
                            if (j >= this.m_srcBeamNum - 1) j = this.m_srcBeamNum - 2;

                            //计算每行中的插值位置
                            for (Int32 ib = 0; ib < this.m_dstSampleNum; ib++)
                            {
                                Boolean isInSide = true;

                                Double sampPos = _samplePosV_otvf[ib + ir * this.m_dstSampleNum];
                                if (sampPos < 0) isInSide = false;

                                Boolean isFound = false;

                                Double rayPos = 0;

                                if (isInSide)
                                {
                                    // Recomputed from the same expression as in the first pass,
                                    // then added to the stored angle before the source beam
                                    // search.
                                    double otvfOffset = angleTilt - (Math.Asin(sinTilt_r / (r + Focus)));

                                    Double rayinAngle = _anglePosV_otvf[ib + ir * this.m_dstSampleNum] + otvfOffset;

                                    for (; j >= 0 && j <= m_srcBeamNum - 2; )
                                    {
                                        Double inAngleLeft = 0, inAngleRight = 0;

                                        si.Find(j, out inAngleLeft);
                                        si.Find(j + 1, out inAngleRight);

                                        if (Math.Abs(rayinAngle - inAngleLeft) < 1E-5)
                                        {
                                            rayPos = j;
                                            isFound = true;
                                            break;
                                        }
                                        if (Math.Abs(rayinAngle - inAngleRight) < 1E-5)
                                        {
                                            rayPos = j + 1;
                                            isFound = true;
                                            break;
                                        }

                                        if (rayinAngle > inAngleRight)
                                        {
                                            j++;
                                        }
                                        else if (rayinAngle < inAngleLeft)
                                        {
                                            j--;
                                        }
                                        else
                                        {
                                            rayPos = j + (rayinAngle - inAngleLeft) / (inAngleRight - inAngleLeft);
                                            isFound = true;
                                            break;
                                        }
                                    }
                                }

                                if (isInSide & isFound)
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = (Single)sampPos;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = (Single)rayPos;
                                    GetRadIndex_LN = ib;
                                }
                                else
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = -1;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = -1;
                                }
                            }
                            GetRadIndex_LN++;

                            this.m_nullList.Add(new NullList(ir, GetRadIndex_LN));
                        }
                    }
                    else//线性插值
                    {
                        // Linear route for curve probes. Each pixel takes the per-depth sample
                        // position and adds the per-depth shift to its beam's angle. The first
                        // sample that is out of range or not found ends the beam, so mapped
                        // samples form one unbroken run from sample 0.
                        for(int ir = 0; ir < this.m_dstBeamNum; ++ir)
                        {
                            double angleLeft, angleRight;
                            // The second output of so.Find for sample 0 of beam ir is the beam
                            // angle added to the per-depth shift below.
                            so.Find(0, ir, out angleLeft, out angleRight);

                            int GetRadIndex_LN = -1;

                            int j = ir;
                            if(j >= this.m_srcBeamNum - 1) j = this.m_srcBeamNum - 2;

                            int ib = 0;
                            for(; ib < this.m_dstSampleNum; ++ib)
                            {
                                double inSamplePos = _samplePosV[ib];
                                bool isInSide = true;
                                if(inSamplePos < 0) isInSide = false;

                                bool isFound = false;
                                double rayPos = 0;

                                if (isInSide)
                                {
                                    double inAnglePos = _anglePosV[ib] + angleRight;
                                    for (; j >= 0 && j <= m_srcBeamNum - 2; )
                                    {
                                        Double inAngleLeft = 0, inAngleRight = 0;

                                        si.Find(j, out inAngleLeft);
                                        si.Find(j + 1, out inAngleRight);

                                        if (Math.Abs(inAnglePos - inAngleLeft) < 1E-5)
                                        {
                                            rayPos = j;
                                            isFound = true;
                                            break;
                                        }
                                        if (Math.Abs(inAnglePos - inAngleRight) < 1E-5)
                                        {
                                            rayPos = j + 1;
                                            isFound = true;
                                            break;
                                        }

                                        if (inAnglePos > inAngleRight)
                                        {
                                            j++;
                                        }
                                        else if (inAnglePos < inAngleLeft)
                                        {
                                            j--;
                                        }
                                        else
                                        {
                                            rayPos = j + (inAnglePos - inAngleLeft) / (inAngleRight - inAngleLeft);
                                            isFound = true;
                                            break;
                                        }
                                    }
                                }

                                if (isInSide & isFound)
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = (Single)inSamplePos;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = (Single)rayPos;
                                    GetRadIndex_LN = ib;
                                }
                                else
                                {
                                    // Stopping here leaves ib at the first unmapped sample, where
                                    // the fill loop below begins.
                                    break;
                                }
                            }
                            // Marks every sample from the stopping point onward as unmapped. When
                            // the scan reached the end, this loop does nothing.
                            for (; ib < this.m_dstSampleNum; ib++)
                            {
                                this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = -1;
                                this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = -1;
                            }
                            GetRadIndex_LN++;

                            this.m_nullList.Add(new NullList(ir, GetRadIndex_LN));
                        }
                    }
                }
                else//(_probeType == ProbeType.Phased)
                {
                    // Phased intp route: each pixel is placed in plane coordinates and moved
                    // sideways by OtvfOffset. It is then converted back to a distance and an angle
                    // from the moved origin, which become its source sample and angle.
                    if (OtvfStrategy == Alsaren.DataManager.Infrastructure.OTVFStrategy.intp)
                    {
                        for (int ir = 0; ir < this.m_dstBeamNum; ++ir)
                        {
                            for (int ib = 0; ib < this.m_dstSampleNum; ++ib)
                            {
                                double depthPosStart, angleBeam;
                                so.Find(0, ir, out depthPosStart, out angleBeam);

                                double depthPosOtvf, angleOtvf;
                                so.Find(ib, ir, out depthPosOtvf, out angleOtvf);

                                double depthPos_m, angle_m;
                                so.Find(0, m_dstBeamNum - 1, out depthPos_m, out angle_m);

                                double depthPos_0, angle_0;
                                so.Find(0, 0, out depthPos_0, out angle_0);

                                double depthPos_stage;
                                // This value comes from the last source beam and is used as the
                                // upper limit on the angle, with source beam 0 as the lower limit.
                                si.Find(m_srcBeamNum - 1, out depthPos_stage);

                                double angle_stageLeft;
                                si.Find(0, out angle_stageLeft);

                                double otvfOffset = OtvfOffset;

                                // The pixel at depth depthPosOtvf along angleBeam is put in plane
                                // coordinates, with the lateral coordinate shifted by OtvfOffset.
                                // Example: depth 50, angle 0 and offset 5 give (50, −5), a length
                                // of about 50.25 and an angle of asin(−5/50.25) ≈ −0.0996.
                                double vecCosTilt_r = depthPosOtvf * Math.Cos(angleBeam);
                                double vecSinTilt_r = depthPosOtvf * Math.Sin(angleBeam) - otvfOffset;

                                double vecSquare = vecCosTilt_r * vecCosTilt_r + vecSinTilt_r * vecSinTilt_r;
                                double vecLength = Math.Sqrt(vecSquare);

                                // If depth and offset are both zero, the ratio is 0/0 and
                                // Math.Asin returns NaN. Every comparison below is then false, so
                                // the pixel gets -1.
                                double inAnglePos = Math.Asin(vecSinTilt_r / vecLength);

                                double inSamplePos = vecLength;

                                inSamplePos = Math.Abs(inSamplePos - inDepthStart) / deltaDepthSrc;

                                if (inSamplePos <= this.m_srcSampleNum
                                    && inAnglePos >= angle_stageLeft
                                    && inAnglePos <= depthPos_stage)
                                {
                                    inSamplePos = Math.Abs(vecLength - inDepthStart) / deltaDepthSrc;
                                }
                                else
                                {
                                    inSamplePos = -1;
                                }

                                this._samplePosV_otvf[ib + ir * this.m_dstSampleNum] = inSamplePos;
                                this._anglePosV_otvf[ib + ir * this.m_dstSampleNum] = inAnglePos;
                            }
                        }

                        //计算插值后的位置
                        for (int ir = 0; ir < this.m_dstBeamNum; ir++)
                        {
                            double angleLeft, angleRight;
                            so.Find(0, ir, out angleLeft, out angleRight);

                            Int32 GetRadIndex_LN = -1;

                            int j = ir;
                            if (j >= this.m_srcBeamNum - 1) j = this.m_srcBeamNum - 2;

                            //计算每行中的插值位置
                            for (Int32 ib = 0; ib < this.m_dstSampleNum; ib++)
                            {
                                Boolean isInSide = true;

                                Double sampPos = _samplePosV_otvf[ib + ir * this.m_dstSampleNum];
                                if (sampPos < 0) isInSide = false;

                                Boolean isFound = false;

                                Double rayPos = 0;

                                if (isInSide)
                                {
                                    // Unlike the curve routes, this second pass searches with the
                                    // stored angle as it is, with no offset added.
                                    Double rayinAngle = _anglePosV_otvf[ib + ir * this.m_dstSampleNum];

                                    for (; j >= 0 && j <= m_srcBeamNum - 2; )
                                    {
                                        Double inAngleLeft = 0, inAngleRight = 0;

                                        si.Find(j, out inAngleLeft);
                                        si.Find(j + 1, out inAngleRight);

                                        if (Math.Abs(rayinAngle - inAngleLeft) < 1E-5)
                                        {
                                            rayPos = j;
                                            isFound = true;
                                            break;
                                        }
                                        if (Math.Abs(rayinAngle - inAngleRight) < 1E-5)
                                        {
                                            rayPos = j + 1;
                                            isFound = true;
                                            break;
                                        }

                                        if (rayinAngle > inAngleRight)
                                        {
                                            j++;
                                        }
                                        else if (rayinAngle < inAngleLeft)
                                        {
                                            j--;
                                        }
                                        else
                                        {
                                            rayPos = j + (rayinAngle - inAngleLeft) / (inAngleRight - inAngleLeft);
                                            isFound = true;
                                            break;
                                        }
                                    }
                                }

                                if (isInSide & isFound)
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = (Single)sampPos;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = (Single)rayPos;
                                    GetRadIndex_LN = ib;
                                }
                                else
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = -1;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = -1;
                                }
                            }
                            GetRadIndex_LN++;

                            this.m_nullList.Add(new NullList(ir, GetRadIndex_LN));
                        }
                    }
                    else//线性插值
                    {
                        // Same linear route as for curve probes. It reads the per-depth values
                        // that the shared first loop computed with the curve geometry.
                        for(int ir = 0; ir < this.m_dstBeamNum; ++ir)
                        {
                            double angleLeft, angleRight;
                            so.Find(0, ir, out angleLeft, out angleRight);

                            int GetRadIndex_LN = -1;

                            int j = ir;
                            if(j >= this.m_srcBeamNum - 1) j = this.m_srcBeamNum - 2;

                            int ib = 0;
                            for(; ib < this.m_dstSampleNum; ++ib)
                            {
                                double inSamplePos = _samplePosV[ib];
                                bool isInSide = true;
                                if(inSamplePos < 0) isInSide = false;

                                bool isFound = false;
                                double rayPos = 0;

                                if (isInSide)
                                {
                                    double inAnglePos = _anglePosV[ib] + angleRight;
                                    for (; j >= 0 && j <= m_srcBeamNum - 2; )
                                    {
                                        Double inAngleLeft = 0, inAngleRight = 0;

                                        si.Find(j, out inAngleLeft);
                                        si.Find(j + 1, out inAngleRight);

                                        if (Math.Abs(inAnglePos - inAngleLeft) < 1E-5)
                                        {
                                            rayPos = j;
                                            isFound = true;
                                            break;
                                        }
                                        if (Math.Abs(inAnglePos - inAngleRight) < 1E-5)
                                        {
                                            rayPos = j + 1;
                                            isFound = true;
                                            break;
                                        }

                                        if (inAnglePos > inAngleRight)
                                        {
                                            j++;
                                        }
                                        else if (inAnglePos < inAngleLeft)
                                        {
                                            j--;
                                        }
                                        else
                                        {
                                            rayPos = j + (inAnglePos - inAngleLeft) / (inAngleRight - inAngleLeft);
                                            isFound = true;
                                            break;
                                        }
                                    }
                                }

                                if (isInSide & isFound)
                                {
                                    this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = (Single)inSamplePos;
                                    this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = (Single)rayPos;
                                    GetRadIndex_LN = ib;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            for (; ib < this.m_dstSampleNum; ib++)
                            {
                                this._mapHelper.m_samplePosMap[ib + ir * this.m_dstSampleNum] = -1;
                                this._mapHelper.m_beamPosMap[ib + ir * this.m_dstSampleNum] = -1;
                            }
                            GetRadIndex_LN++;

                            this.m_nullList.Add(new NullList(ir, GetRadIndex_LN));
                        }
                    }
                }
                // Packing pass over all pixels, in the beam-major order of the maps.
                for (int ir = 0; ir < (this.m_dstBeamNum * this.m_dstSampleNum); ++ir)
                {
                    // Both positions are lowered by one, so the stored address points one beam and
                    // one sample before the mapped point. Unmapped pixels carry -1, become -2 here
                    // and fail the > 0 tests.
                    Single bkim = this._mapHelper.m_beamPosMap[ir] - 1;
                    Single skim = this._mapHelper.m_samplePosMap[ir] - 1;

                    // Both bounds come from the source dimensions. A mapped pixel that falls
                    // outside this margin gets address 0, and an unmapped one gets -1.
                    if (bkim > 0 && skim > 0 && bkim < (this.m_srcBeamNum - 3) && skim < (this.m_srcSampleNum - 3))
                    {
                        // The beam index goes in the upper 16 bits and the sample index in the
                        // lower 16, which holds only while the sample index stays below 65536. The
                        // factor keeps each fraction in truncated sixteenths. Example: beam 10.75
                        // and sample 20.3 give 9.75 and 19.3, so the address is 9 << 16 | 19 =
                        // 589843 and the factor 12 << 16 | 4 = 786436.
                        _mapHelper.m_adressImg[ir] = ((int)bkim << 16) | (int)skim;
                        _mapHelper.m_factorImg[ir] = ((int)((bkim - (int)bkim) * 16) << 16) | (((int)((skim - (int)skim) * 16)));
                    }
                    else
                    {
                        if (this._mapHelper.m_beamPosMap[ir] != -1 && this._mapHelper.m_samplePosMap[ir] != -1)
                        {
                            _mapHelper.m_adressImg[ir] = (0);
                        }
                        else
                        {
                            _mapHelper.m_adressImg[ir] = (-1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needle route for curve probes, used whatever the OTVF strategy; here ib indexes output
        /// beams and ir samples. Each beam gets one line angle theta from its beam angle and the
        /// steer angle. For each depth, that line is intersected with the arc of radius r to find a
        /// source sample and a source element angle, which is then looked up among the source beam
        /// angles.
        /// </summary>
        private void CalcPositionForNeedleCurve(IBeamsMap input, ICenterPositionMap output)
        {
            BeamsMap si = (BeamsMap)input;
            CenterPositionMap so = (CenterPositionMap)output;
            this.m_dstBeamNum = so.GetBeamNum();
            this.m_dstSampleNum = so.GetVertSize();

            double inDepthStart = si.GetDepthStart();
            double inDepthEnd = si.GetDepthEnd();

            this.m_srcBeamNum = si.GetBeamNum();
            this.m_srcSampleNum = si.GetVertSize();

            double deltaDepthSrc = (inDepthEnd - inDepthStart) / (this.m_srcSampleNum - 1);

            this._mapHelper.Allocate(this.m_dstSampleNum * this.m_dstBeamNum);
            this.m_nullList.Clear();

            double r = -so.GetOrigoZ();
            double tilt = si.GetSteerAngle();

            // In this method r2 is r squared, not twice r as in CalcPosition.
            double r2 = r * r;
            
            for (Int32 ib = 0; ib < this.m_dstBeamNum; ++ib)
            {
                Int32 tmpIndex = -1;
                Double theta = 0.0;
                Boolean remember = false;
                double beamAngle, point;
                so.Find(0, ib, out beamAngle, out point);
                // Every case ends with theta = π/2 − |point − tilt|. remember is set when point
                // lies between zero and tilt on tilt's side, and it later flips the direction of
                // the angle correction. Example: tilt 0.2 and point 0.1 first give π/2 + 0.1,
                // which is too large, so theta becomes π/2 − 0.1 with remember set.
                if (tilt > 0.0f)
                {
                    if (point < 0.0f)
                        theta = Math.PI / 2 + point - tilt;
                    else
                    {
                        theta = Math.PI / 2 - point + tilt;

                        if (theta > Math.PI / 2)
                        {
                            theta = Math.PI / 2 + point - tilt;
                            remember = true;
                        }
                    }
                }
                else
                {
                    if (point < 0.0f)
                    {
                        theta = Math.PI / 2 + point - tilt;

                        if (theta > Math.PI/2)
                        {
                            theta = Math.PI / 2 - point + tilt;
                            remember = true;
                        }
                    }
                    else
                        theta = Math.PI / 2 - point + tilt;
                }

                // The depth for each row is read from beam 0, so all beams share one depth per
                // sample index.
                for (Int32 ir = 0; ir < this.m_dstSampleNum; ++ir)
                {
                    double depthPos, angle;
                    so.Find(ir, 0, out depthPos, out angle);
                    // cx is the distance from the center to the line through this point at angle
                    // theta. cr is the distance along that line from its foot to the point.
                    double cx = (r + depthPos) * Math.Cos(theta);
                    double cr = (r + depthPos) * Math.Sin(theta);
                    // A line passing farther than r from the center never meets the inner arc.
                    // This check also keeps r² − cx² from going negative in Math.Sqrt. The rest of
                    // the beam is set to -1 and the beam ends.
                    if (r < cx)
                    {
                        //为了保证输出地址数列的连续性，这里更新剩余的
                        for (Int32 yu = ir; yu < this.m_dstSampleNum; ++yu)
                        {
                            this._mapHelper.m_samplePosMap[yu + ib * this.m_dstSampleNum] = -1;
                            this._mapHelper.m_beamPosMap[yu + ib * this.m_dstSampleNum] = -1;
                        }
                        break;
                    }
                    double distH;
                    // Distance along the line from where it crosses the arc of radius r to the
                    // point. Example: r = 40, depth 10 and theta = π/2 give cx = 0, cr = 50 and
                    // distH = 10.
                    distH = cr - Math.Sqrt(r2 - (cx * cx));
                    double lensSize = Math.Abs(distH - inDepthStart) / deltaDepthSrc;
                    // A sample beyond the source range also ends the beam, with the remaining
                    // samples set to -1.
                    if (lensSize > this.m_srcSampleNum)
                    {
                        //为了保证输出地址数列的连续性，这里更新剩余的
                        for (Int32 yu = ir; yu < this.m_dstSampleNum; ++yu)
                        {
                            this._mapHelper.m_samplePosMap[yu + ib * this.m_dstSampleNum] = -1;
                            this._mapHelper.m_beamPosMap[yu + ib * this.m_dstSampleNum] = -1;
                        }
                        break;
                    }
                    double A = (cx / r);
                    // Take the triangle formed by the center, the arc crossing and the point; its
                    // angle at the crossing has sine cx/r. By the law of sines, thetaClum is then
                    // the central angle between the crossing and the point. In the example above
                    // it is 0.
                    double thetaClum = Math.Abs(Math.Asin(A * (distH) / (depthPos + r)));
                    double inAnglePos = 0;
                    // Without remember, the correction moves away from zero on point's side. With
                    // remember, it moves against the sign of tilt.
                    if (tilt > 0.0)
                    {
                        if (remember == false)
                        {
                            if (point < 0.0f)
                                inAnglePos = point - thetaClum;
                            else
                                inAnglePos = point + thetaClum;
                        }
                        else
                            inAnglePos = point - thetaClum;
                    }
                    else
                    {
                        if (remember == false)
                        {
                            if (point < 0.0f)
                                inAnglePos = point - thetaClum;
                            else
                                inAnglePos = point + thetaClum;
                        }
                        else
                            inAnglePos = point + thetaClum;
                    }

                    Boolean foundOut = (lensSize >= 0);
                    Boolean foundOut2 = false;
                    double outPos = 0.0;
                    if (foundOut)
                    {
                        // The search restarts at j = ib for every sample without clamping, so it
                        // runs only while ib is at most m_srcBeamNum − 2.
                        for (int j = ib; j >= 0 && j <= this.m_srcBeamNum - 2;)
                        {
                            double angleLeft, angleRight;
                            si.Find(j, out angleLeft);
                            si.Find(j + 1, out angleRight);

                            if(Math.Abs(inAnglePos - angleLeft) < 1E-5)
                            {
                                outPos = j;
                                foundOut2 = true;
                                break;
                            }
                            if (Math.Abs(inAnglePos - angleRight) < 1E-5)
                            {
                                outPos = j + 1;
                                foundOut2 = true;
                                break;
                            }
                            if (inAnglePos > angleRight)
                                j++;
                            else if (inAnglePos < angleLeft)
                                j--;
                            else
                            {
                                outPos = j + (inAnglePos - angleLeft) / (angleRight - angleLeft);

                                foundOut2 = true;
                                break;
                            }
                        }
                    }
                    // A failed search gives the pixel -1 but, unlike a range failure, does not end
                    // the beam.
                    if (lensSize >= 0 && foundOut2 == true)
                    {
                        this._mapHelper.m_samplePosMap[ir + ib * this.m_dstSampleNum] = (Single)lensSize;
                        this._mapHelper.m_beamPosMap[ir + ib * this.m_dstSampleNum] = (Single)outPos;
                    }
                    else
                    {
                        this._mapHelper.m_samplePosMap[ir + ib * this.m_dstSampleNum] = -1;
                        this._mapHelper.m_beamPosMap[ir + ib * this.m_dstSampleNum] = -1;
                    }
                    // tmpIndex records every sample processed, mapped or not. The NullList count
                    // is therefore the number of samples handled before a break, not one past the
                    // last mapped sample.
                    tmpIndex = ir;
                }
                ++tmpIndex;
                this.m_nullList.Add(new NullList(ib, tmpIndex));
            }
            // Same packing as in CalcPosition.
            for (int ir = 0; ir < (this.m_dstBeamNum * this.m_dstSampleNum); ++ir)
            {
                Single bkim = this._mapHelper.m_beamPosMap[ir] - 1;
                Single skim = this._mapHelper.m_samplePosMap[ir] - 1;

                if (bkim > 0 && skim > 0 && bkim < (this.m_srcBeamNum - 3) && skim < (this.m_srcSampleNum - 3))
                {
                    _mapHelper.m_adressImg[ir] = ((int)bkim << 16) | (int)skim;
                    _mapHelper.m_factorImg[ir] = ((int)((bkim - (int)bkim) * 16) << 16) | (((int)((skim - (int)skim) * 16)));
                }
                else
                {
                    if (this._mapHelper.m_beamPosMap[ir] != -1 && this._mapHelper.m_samplePosMap[ir] != -1)
                    {
                        _mapHelper.m_adressImg[ir] = (0);
                    }else
                    {
                        _mapHelper.m_adressImg[ir] = (-1);
                    }
                }
            }
        }
    }
}
