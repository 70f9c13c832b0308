/*
 * Writes the proxy's color, arbitration, encoder and TFA tables into the data manager, and answers
 * whether each table needs rebuilding and which table to return. SetTablesToDataMgr holds
 * _encoderMutex for the whole save. For each enabled category it serializes the table into a
 * rented byte buffer, passes it to ParamToDataMgr, and clears that category's bit in _anyChanges.
 * It also trims an RSV display mask and writes it back to a non-live record. ChangedTable and
 * GetTable route each table enum to the matching _doUpdate* flag or getter. DeleteCacheTables
 * disposes the cached and base tables and sets those flags so the tables are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Alsaren.ProcessUnits;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.GraphTransform;  // ImagelutProxy
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure; // RecordParams
using Alsaren.DataManager.Process; // MonitorWait
using Alsaren.ImageMapLib;
using DeviceIntf;
using Alsaren.Models.Base;
using Infra = Alsaren.Infrastructure;
using Alsaren.CommonInfrastructure;
using Alsaren.Core;
using Alsaren.Infrastructure.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib {
	public partial class ImagelutProxyImpl : ImagelutProxy, IFlowValueAccessor, IDataAccessProvider
	{
		#region IImagelutProxy_Members

		/// <summary>
		/// Saves each category that EnabledParamFor allows under dataType. Flow is handled first,
		/// so when a flow table is saved it decides the reported color-map mode ahead of the tissue
		/// and PW tables.
		/// </summary>
		public override void SetTablesToDataMgr(CDE_DataType dataType = CDE_DataType.ALL_TABLES) {
			// Before initialization nothing is saved, the output cache is untouched and the
			// record's RSV mask is left as it is.
			if (!_initialized) return;
			using(new MonitorWait(_encoderMutex))
			{
				// Stays RESERVED until some table is found. It then gates the output-cache block
				// and becomes the reported DISPLAY_COLOR_MAP_MODE. Each later category only fills
				// it while it is still RESERVED, so the priority is flow, then text, then PW.
				RecordParams mode = RecordParams.RESERVED;
				// These defaults, sixty '0' characters and an empty unit, are what get published
				// when no flow table is saved or the max-velocity lookup fails.
				string velMaxNum = new string('0', 60);
				string velMinNum = new string('0', 60);
				Object velocityObj = 0.0;
				string velocityUnit = "";
				// Starts at zero. For a non-live record it is loaded from RSV_DISPLAY_COLOR_MASK.
				// Below, bits are only ever cleared, for saved categories that are not using RSV,
				// never set.
				Mask rsvFlagMask = new Mask(0);
				if (!_isLiveRecord && _record != null)
				{
					int maskTemp = _record.GetParameter<int>(ParamCategoryEnum.COMMON, RecordParams.RSV_DISPLAY_COLOR_MASK);
					rsvFlagMask.Init(maskTemp);
				}
				if (EnabledParamFor(dataType, CDE_DataType.FLOW))
				{
					// when the rsv color was just turned off, just setting this to false will work
					// because the non-rsv color will be saved below and no new color will be
					// calculated until rsv color is turned back on, when the rsv color will be
					// re-calculated as it was when off, although not recalculated again even if
					// the display was changed.  to clarify: don't set _colorTableFlow and _doUpdateFlow
					// to default state here...
					for (int flowPage = 0; flowPage < 2; flowPage++)
					{
						// The flag is captured before any update call on this page. The SWEI
						// branch therefore reacts to the state from before this save.
						bool bPrevHasRsvTable = _doUpdateFlow;
						ColorTable colorTableFlow = GetColorTableFlow32(flowPage);
						if (_flowModeRecord.Kind().Description == N.SWEI)
						{
							if ((flowPage < 1) && bPrevHasRsvTable)		// only do it for flowpage 0
								DoUpdateFlowColor();						// this makes this rx call's saving become the rsv version
						}
						// Both flow pages run through this block. The velocity strings are
						// recomputed on each saved page, so the values from the last saved page
						// are the ones published.
						if ((colorTableFlow != null) && (_flowModeRecord != null)&& _allowFlowColorTable)
						{
							mode = RecordParams.COLOR_TABLE_FLOW32;
							// If the lookup fails, a warning is logged and the strings keep their
							// defaults, but the table itself is still saved.
							if (!_flowModeRecord.TryGetParameter(RecordParams.MAX_VELOCITY, out velocityObj, new TimeStamp(_dataMgrTimeStamp), ParamCategoryEnum.LIVEVIEW))   // set tentatively for now...
									Infra.Logger.WriteLineWarning("ImageLutProxyImpl.saveData maxVelocity failed!");
							else
							{
                                // The full range of twice the max velocity is split by
                                // _flowBaseline. For example, velocity 0.5 with baseline 0.5 gives
                                // 0.5*0.5*2 = 0.5, formatted as "0.500", then ".500" with a period
                                // decimal separator.
                                velMaxNum = String.Format("{0:F3}", (float)(ConvertDouble(velocityObj) * _flowBaseline * 2.0));
                                // Only one leading character is removed, and only when it is '0'.
                                // A value of 1 or more, such as "1.250", is kept as it is.
                                if (velMaxNum[0] == '0')
									velMaxNum = velMaxNum.Remove(0, 1);
								// The minimum uses the other share of the range: 0.5*(1-0.5)*-2 =
								// -0.5 gives "-0.500". Removing the character after the sign then
								// yields "-.500".
								velMinNum = String.Format("{0:F3}", (float)((ConvertDouble(velocityObj)) * (1 - _flowBaseline) * -2.0));
								if (velMinNum[0] == '-' && velMinNum[1] == '0')
									velMinNum = velMinNum.Remove(1, 1);
								velocityUnit = "m/s";
							}
							// 256*256 entries of three bytes each, which is 196,608 bytes,
							// matching the "RGB(24)" format recorded next.
							byte[] byteForSave = ArrayCache.Byte.Rent(256 * 256 * 3);
							SaveColorTable(colorTableFlow, byteForSave, 256 * 256, 256 * 256);
							// Page 0 is saved under COLOR_TABLE_FLOW32 and page 1 under
							// COLOR_TABLE_FLOW2ND32. The reported mode is COLOR_TABLE_FLOW32 in
							// both cases.
							RecordParams colorTablekey = (flowPage == 0)? RecordParams.COLOR_TABLE_FLOW32: RecordParams.COLOR_TABLE_FLOW2ND32;
							using (new ArrayLender(byteForSave))
							{
								ParamToDataMgr(colorTablekey, byteForSave, false);
							}
							ParamToDataMgr(RecordParams.COLOR_TABLE_FORMAT_FLOW, "RGB(24)", false);

							// The FLOW bit is cleared on page 0, but the loop does not test it, so
							// page 1 is still saved in the same call.
							_anyChanges.Clear(CDE_DataType.FLOW);

							// RSV
							if (!IsRsvFlow(CDE_DataType.FLOW))
							{
								// The bit survives only if flow is using RSV. The same pattern
								// repeats for every category below.
								rsvFlagMask.Clear(CDE_DataType.FLOW);
							}
						}
					}
				}
				// TISSUE maps to tissue page 2, the text table. It is saved only when its change
				// bit is set, but an unchanged table still sets the mode below.
				if (EnabledParamFor(dataType, CDE_DataType.TISSUE))
				{
					ColorTable colorTableTissue = GetColorTableTissue32(2, false);
					if (colorTableTissue != null && _anyChanges.IsSet(CDE_DataType.TISSUE))
					{
						// 256 entries of three bytes each, 768 bytes in total.
						byte[] bytesForSave = ArrayCache.Byte.Rent(256 * 3);
						SaveColorTable(colorTableTissue, bytesForSave, 256, 256);
						using (new ArrayLender(bytesForSave))
						{
							ParamToDataMgr(RecordParams.COLOR_TABLE_TEXT, bytesForSave, false);
						}
						ParamToDataMgr(RecordParams.COLOR_TABLE_FORMAT_TEXT, "RGB(24)", false);
						_anyChanges.Clear(CDE_DataType.TISSUE);
						// RSV
						if (!_useRsvTissue[2])
						{
							rsvFlagMask.Clear(CDE_DataType.TISSUE);
						}
					}
					if (colorTableTissue != null && mode == RecordParams.RESERVED)
						mode = RecordParams.COLOR_TABLE_TEXT;
				}
				// Adding tissue bright map
				if (EnabledParamFor(dataType, CDE_DataType.TISSUE2))
				{
					// TISSUE2 maps to tissue page 1 and writes under the same COLOR_TABLE_TEXT key
					// as TISSUE. When both are saved in one call, this write comes after the
					// TISSUE one.
					ColorTable colorTableTissueBright = GetColorTableTissue32(1, false);
					if (colorTableTissueBright != null && _anyChanges.IsSet(CDE_DataType.TISSUE2))
					{
						byte[] bytesForSave = ArrayCache.Byte.Rent(256 * 3); 
						SaveColorTable(colorTableTissueBright, bytesForSave, 256, 256);
						using (new ArrayLender(bytesForSave))
						{
							ParamToDataMgr(RecordParams.COLOR_TABLE_TEXT, bytesForSave, false);		
						}
						ParamToDataMgr(RecordParams.COLOR_TABLE_FORMAT_TEXT, "RGB(24)", false);
						_anyChanges.Clear(CDE_DataType.TISSUE2);
						// RSV
						if (!_useRsvTissue[1])
						{
							rsvFlagMask.Clear(CDE_DataType.TISSUE2);
						}
					}
					if (colorTableTissueBright != null && mode == RecordParams.RESERVED)
						mode = RecordParams.COLOR_TABLE_TEXT;
				}

				// GRAYSCALE maps to page 0. Unlike the tissue pages it is saved whether or not its
				// change bit is set, and it passes true as the third argument to ParamToDataMgr.
				if (EnabledParamFor(dataType, CDE_DataType.GRAYSCALE))
				{
					ColorTable colorTableGrayscale = GetColorTableTissue32(0, false);
					if (colorTableGrayscale != null)
					{
						byte[] bytesForSave = ArrayCache.Byte.Rent(256 * 3);
						SaveColorTable(colorTableGrayscale, bytesForSave, 256, 256);
						using (new ArrayLender(bytesForSave))
						{
							ParamToDataMgr(RecordParams.COLOR_TABLE_TEXT, bytesForSave, true);
						}
						ParamToDataMgr(RecordParams.COLOR_TABLE_FORMAT_TEXT, "RGB(24)", true);
						_anyChanges.Clear(CDE_DataType.GRAYSCALE);
						// RSV
						if (!_useRsvTissue[0])
						{
							rsvFlagMask.Clear(CDE_DataType.GRAYSCALE);
						}
						if (_tissueATO)     // also save the non-ATO as BaseTable so that it can be displayed in the ATO form if saved in xml
						{
							byte[] bytesForATOsave = ArrayCache.Byte.Rent(256 * 3);
							// colorTableGrayscale is reused here, so the mode check after this
							// block tests the non-ATO base table rather than the ATO table.
							colorTableGrayscale = _colorTableTissueNonATOBase;
							SaveColorTable(colorTableGrayscale, bytesForATOsave, 256, 256);
							using (new ArrayLender(bytesForATOsave))
							{
								ParamToDataMgr(RecordParams.COLOR_TABLE_BASE, bytesForATOsave, true);
							}

							ParamToDataMgr(RecordParams.COLOR_TABLE_FORMAT_TISSUE_BASE, "RGB(24)", true);
						}
					}
					if (colorTableGrayscale != null && mode == RecordParams.RESERVED)
						mode = RecordParams.COLOR_TABLE_TEXT;
                }
				// PWFREQBASE reads the same page-0 table as GRAYSCALE and saves it under
				// ALL_PW_FREQ_BASE_COLOR_TABLE_RGBA. It does not check its change bit and does not
				// touch the RSV mask.
				if (EnabledParamFor(dataType, CDE_DataType.PWFREQBASE))
                {
                    ColorTable colorTableGrayscale = GetColorTableTissue32(0, false);
                    if (colorTableGrayscale != null)
                    {
                        byte[] bytesForSave = ArrayCache.Byte.Rent(256 * 3);
                        SaveColorTable(colorTableGrayscale, bytesForSave, 256, 256);
                        using (new ArrayLender(bytesForSave))
                        {
                            ParamToDataMgr(RecordParams.ALL_PW_FREQ_BASE_COLOR_TABLE_RGBA, bytesForSave, true);
                        }

                        ParamToDataMgr(RecordParams.COLOR_TABLE_FORMAT_TEXT, "RGB(24)", true);
                        _anyChanges.Clear(CDE_DataType.PWFREQBASE);
                    }
					// A call that enables only PWFREQBASE sets the mode here. It still publishes
					// nothing to the output cache, because that block also needs TISSUE, TISSUE2,
					// GRAYSCALE or FLOW to be enabled.
					if (colorTableGrayscale != null && mode == RecordParams.RESERVED)
						mode = RecordParams.ALL_PW_FREQ_BASE_COLOR_TABLE_RGBA;
                }

                // saving into outCache
                if ((mode != RecordParams.RESERVED) && (EnabledParamFor(dataType, CDE_DataType.TISSUE) 
					|| EnabledParamFor(dataType, CDE_DataType.TISSUE2)
					|| EnabledParamFor(dataType, CDE_DataType.GRAYSCALE)
					|| EnabledParamFor(dataType, CDE_DataType.FLOW)))
				{
					// this is to tell OutputCollector to add the new flowspectrum velMax & velMin & unit
					bool bOld = false;

					// Each value is set on the output cache and then marked temporary. The
					// velocity pair is stored min first, then max.
					if (!bOld)
					{
						if (_processCacheOut != null)
						{
							((DataModelBase)_processCacheOut).SetParameter(ParamCategoryEnum.COMMON, RecordParams.FLOWSPEC_VELOCITY_MAX_MIN,
								new object[] { velMinNum, velMaxNum });
							((DataModelBase)_processCacheOut).SetTemporary(ParamCategoryEnum.COMMON, RecordParams.FLOWSPEC_VELOCITY_MAX_MIN);
							((DataModelBase)_processCacheOut).SetParameter(ParamCategoryEnum.COMMON, RecordParams.FLOWSPEC_VELOCITY_UNIT,
								velocityUnit);
							((DataModelBase)_processCacheOut).SetTemporary(ParamCategoryEnum.COMMON, RecordParams.FLOWSPEC_VELOCITY_UNIT);
						}
					}
					// The mode written here follows the priority set above: flow, then text, then
					// PW.
					bool bOld2 = false;
					if (!bOld2)
					{
						// this is to tell OutputCollector of the new code table for xml save
						if (_processCacheOut != null)
						{
							((DataModelBase)_processCacheOut).SetParameter(ParamCategoryEnum.COMMON, RecordParams.DISPLAY_COLOR_MAP_MODE, mode);
							((DataModelBase)_processCacheOut).SetTemporary(ParamCategoryEnum.COMMON, RecordParams.DISPLAY_COLOR_MAP_MODE);
						}
					}
				}

				// Arbitration is saved only when enabled and changed. Its byte length comes from
				// the selected arbitration algorithm, not from the table.
				if (EnabledParamFor(dataType, CDE_DataType.ARBITRATION) && _anyChanges.IsSet(CDE_DataType.ARBITRATION))
				{
					ColorTable arbitrationTable = GetArbitrationTable();
					int arbLength = _flowArbAlgorithms.tableLength(_flowArbAlgorithmName);
					if (arbitrationTable != null)
					{
						byte[] bytesForSave = ArrayCache.Byte.Rent(arbLength);
						// The table is copied as raw bytes of the algorithm's length, with no RGB
						// expansion and no format parameter.
						arbitrationTable.CopyTo(bytesForSave, arbLength);
						using (new ArrayLender(bytesForSave))
						{
							ParamToDataMgr(RecordParams.COLOR_TABLE_ARBITRATION, bytesForSave, false);				// 30241
						}
						_anyChanges.Clear(CDE_DataType.ARBITRATION);
						// RSV
						if (!IsRsvFlow(CDE_DataType.ARBITRATION))
						{
							rsvFlagMask.Clear(CDE_DataType.ARBITRATION);
						}
					}
				}
				if (EnabledParamFor(dataType, CDE_DataType.FLOWENC) && _anyChanges.IsSet(CDE_DataType.FLOWENC))
				{
					ColorTable flowEncoderTable = GetFlowEncoderTable();
					// ValPaths: There's no way of knowing a region will receive Flow frames, so FCC data is always saved.
					Debug.Assert(_flowEncAlgorithmName == "ColorFlowCR");
					int encLength = _flowEncAlgorithms.tableLength(_flowEncAlgorithmName);
					if (flowEncoderTable != null)
					{
						// FB algorithms store two bytes per entry, so encLength*2 bytes are copied
						// straight into the LUT parameter.
						if (_flowEncAlgorithms.isFB(_flowEncAlgorithmName))
						{
							byte[] bytesForSave = ArrayCache.Byte.Rent(encLength * 2);
							flowEncoderTable.CopyTo(bytesForSave, encLength * 2);
							using (new ArrayLender(bytesForSave))
							{
								ParamToDataMgr(RecordParams.COLOR_TABLE_FCC_LUT, bytesForSave, false);				// 30265
							}
						}
						else
						{
							// The single buffer is used for two outputs. SaveFreqBwLut first fills
							// it as its first output and the LUT is written. The second call then
							// refills the same buffer as its other output for FCC_DATA. The order
							// matters, because the LUT must be written before the buffer is
							// overwritten.
							byte[] bytesForSave = ArrayCache.Byte.Rent(encLength);
							byte[] dummyData = null;
							SaveFreqBwLut(flowEncoderTable, bytesForSave, dummyData);
							using (new ArrayLender(bytesForSave))
							{
								ParamToDataMgr(RecordParams.COLOR_TABLE_FCC_LUT, bytesForSave, false);				// 30265
								SaveFreqBwLut(flowEncoderTable, dummyData, bytesForSave);
								ParamToDataMgr(RecordParams.FCC_DATA, bytesForSave, false);							// 30243
							}
						}
					}
					// Unlike the other categories, the change bit and the RSV bit are cleared here
					// even when the encoder table is null.
					_anyChanges.Clear(CDE_DataType.FLOWENC);
					// RSV
					if (!IsRsvFlow(CDE_DataType.FLOWENC))
					{
						rsvFlagMask.Clear(CDE_DataType.FLOWENC);
					}
				}
				if (EnabledParamFor(dataType, CDE_DataType.TFA_TISSUE) && _anyChanges.IsSet(CDE_DataType.TFA_TISSUE))
				{
					int tissueTfaLength = 0;
					ColorTable baseTfaTissue = GetTfaTissueTable();
					if (baseTfaTissue != null)
					{
						// TFA buffer sizes come from the table's own Length, not from an
						// algorithm.
						tissueTfaLength = baseTfaTissue.Length;
						byte[] bytesForSave = ArrayCache.Byte.Rent(tissueTfaLength);
						baseTfaTissue.CopyTo(bytesForSave, tissueTfaLength);

						// When the algorithm does not save its table, the key
						// COLOR_TABLE_TFALUT_TISSUE itself is stored as the value of the pseudo
						// parameter instead of the bytes.
						if (_tfaTissueAlgorithms.saveTable(_tfaTissueAlgorithmName))
						{
							using (new ArrayLender(bytesForSave))
							{
								ParamToDataMgr(RecordParams.COLOR_TABLE_TFALUT_TISSUE, bytesForSave, true);		//30275
							}
						}
						else
						{
							// when unselected (non-causal), save a "rsv" version so that we don't lose it.
							ParamToDataMgr(RecordParams.PSEUDO_TFA_TISSUE_COLOR_TABLE, RecordParams.COLOR_TABLE_TFALUT_TISSUE, true);
						}

						_anyChanges.Clear(CDE_DataType.TFA_TISSUE);
						// RSV
						if (!_useRsvTfaTissue)
						{
							rsvFlagMask.Clear(CDE_DataType.TFA_TISSUE);
						}
					}
				}
				if (EnabledParamFor(dataType, CDE_DataType.TFA_FLOW) && _anyChanges.IsSet(CDE_DataType.TFA_FLOW))
				{
					int flowTfaLength = 0;
					ColorTable flowTfaTable = GetTfaFlowTable();
					if (flowTfaTable != null)
					{
						flowTfaLength = flowTfaTable.Length;
						byte[] bytesForSave = ArrayCache.Byte.Rent(flowTfaLength);
						flowTfaTable.CopyTo(bytesForSave, flowTfaLength);

						// This is the same save-or-pseudo choice as for tissue TFA, but with false
						// as the last argument.
						if (_tfaFlowAlgorithms.saveTable(_tfaFlowAlgorithmName))
						{
							using (new ArrayLender(bytesForSave))
							{
								ParamToDataMgr(RecordParams.COLOR_TABLE_TFALUT_FLOW, bytesForSave, false);
							}
						}
						else ParamToDataMgr(RecordParams.PSEUDO_TFA_FLOW_COLOR_TABLE, RecordParams.COLOR_TABLE_TFALUT_FLOW, false);

						_anyChanges.Clear(CDE_DataType.TFA_FLOW);
						// RSV
						if (!_useRsvTfaFlow)
						{
							rsvFlagMask.Clear(CDE_DataType.TFA_FLOW);
						}
					}
				}
				// The trimmed mask is written back only for a non-live record, which is the same
				// condition under which it was loaded.
				if(!_isLiveRecord && _record != null)
				{
					_record.SetParameter(ParamCategoryEnum.COMMON, RecordParams.RSV_DISPLAY_COLOR_MASK, rsvFlagMask.GetMask());
				}
			}
		}

		// connective fibrosis file creation.
		public override void SetConnFileSave(bool start)
		{
			// Acts only when the render record holds IMLUT_SAVE_TISSUE_TABLE_FILE, and that value
			// must be a bool or the cast throws. When start is set it saves the page-0 table
			// fetched with true; otherwise it saves the one fetched with false. Both go under
			// COLOR_TABLE_TEXT, without taking _encoderMutex.
			Object connFibrosisSaveObj;
			bool bConnFibrosisSave = false;
			if (_renderRecord.TryGetParameter(RecordParams.IMLUT_SAVE_TISSUE_TABLE_FILE, out connFibrosisSaveObj))
			{
				bConnFibrosisSave = (bool)connFibrosisSaveObj;
			}
			if (bConnFibrosisSave)
			{
				// save original table into fibrosis file.
				ColorTable colorTable;
				if (start)
				{
					colorTable = GetColorTableTissue32(0, true); // fake table
				}
				else {
					colorTable = GetColorTableTissue32(0, false); // original table
				}
				if (colorTable != null)
				{
					byte[] bytesForSave = ArrayCache.Byte.Rent(256 * 3);
					SaveColorTable(colorTable, bytesForSave, 256, 256);
					using (new ArrayLender(bytesForSave))
					{
						ParamToDataMgr(RecordParams.COLOR_TABLE_TEXT, bytesForSave, true);
					}
				}
			}
		}
		public ProcessMgr.ParamResult UpdateLungColormap(string colorMap)
		{
			// colorMap is ignored and the default ParamResult is returned.
			return default(ProcessMgr.ParamResult);
        }
        #endregion IImagelutProxy_Members

        #region private methods
        /// <summary>
        /// Releases every cached table and sets the update flags so the tables are rebuilt on next
        /// use. A cached slot that holds the same object as a base or RSV base is only nulled, not
        /// disposed, because that object is disposed, or kept, with the base it belongs to.
        /// </summary>
        private void DeleteCacheTables()
		{
			int orbIndex = 0;
			// Tissue
			for (orbIndex = 0; orbIndex < 2; orbIndex++)
			{
				// Text table
				if (_colorTableTissue[2][orbIndex] != _colorTableTissueBase[2] && _colorTableTissue[2][orbIndex] != _rsvColorTableTissueBase[2])   //ColorDoppler
				{
					if (_colorTableTissue[2][orbIndex] != null)
						_colorTableTissue[2][orbIndex].Dispose();
				}
				_colorTableTissue[2][orbIndex] = null;

				// XAxis table
				if (_colorTableTissue[1][orbIndex] != _colorTableTissueBase[1] && _colorTableTissue[1][orbIndex] != _rsvColorTableTissueBase[1])   //ColorDoppler
				{
					if (_colorTableTissue[1][orbIndex] != null)
					{
						_colorTableTissue[1][orbIndex].Dispose();
					}
				}
				_colorTableTissue[1][orbIndex] = null;

				// Tissue table
				if (_colorTableTissue[0][orbIndex] != _colorTableTissueBase[0] && _colorTableTissue[0][orbIndex] != _rsvColorTableTissueBase[0])   //ColorDoppler
				{
					if (_colorTableTissue[0][orbIndex] != null)
						_colorTableTissue[0][orbIndex].Dispose();
				}
				_colorTableTissue[0][orbIndex] = null;

				if (_colorTableTissueComp[orbIndex] != _colorTableTissueCompBase)
				{
					if (_colorTableTissueComp[orbIndex] != null)
						_colorTableTissueComp[orbIndex].Dispose();
				}
				_colorTableTissueComp[orbIndex] = null;
			}

			// Flow
			for (int flowpage = 0; flowpage < 2; flowpage++)
			{
				for (orbIndex = 0; orbIndex < 2; orbIndex++)
				{
					if (_colorTableFlow[flowpage][orbIndex] != _colorTableFlowBase[flowpage] && _colorTableFlow[flowpage][orbIndex] != _rsvColorTableFlowBase[flowpage])   //ColorDoppler
					{
						if (_colorTableFlow[flowpage][orbIndex] != null)
							_colorTableFlow[flowpage][orbIndex].Dispose();
					}
					_colorTableFlow[flowpage][orbIndex] = null;
				}
			}

			// clear base tables
			if (_rsvColorTableTissueBase[2] != null)
			{
				_rsvColorTableTissueBase[2].Dispose();
				_rsvColorTableTissueBase[2] = null;
			}
			// Only the RSV tissue bases and the composite base are disposed. The non-RSV tissue
			// bases _colorTableTissueBase stay alive, but each page is still marked for update.
			_doUpdateTissue[2] = true;
			if (_rsvColorTableTissueBase[1] != null)
			{
				_rsvColorTableTissueBase[1].Dispose();
				_rsvColorTableTissueBase[1] = null;
			}
			_doUpdateTissue[1] = true;
			if (_colorTableTissueCompBase != null)
			{
				_colorTableTissueCompBase.Dispose();
				_colorTableTissueCompBase = null;
			}
			if (_rsvColorTableTissueBase[0] != null)
			{
				_rsvColorTableTissueBase[0].Dispose();
				_rsvColorTableTissueBase[0] = null;
			}
			_doUpdateTissue[0] = true;
			// Unlike tissue, both the normal and the RSV flow bases of both pages are disposed.
			for (int fp = 0; fp < 2; fp++)
			{
				if (_colorTableFlowBase[fp] != null)
				{
					_colorTableFlowBase[fp].Dispose();
					_colorTableFlowBase[fp] = null;
				}
			}
			for (int fp = 0; fp < 2; fp++) {
				if (_rsvColorTableFlowBase[fp] != null) {
					_rsvColorTableFlowBase[fp].Dispose();
					_rsvColorTableFlowBase[fp] = null;
				}
			}
			// The flow, arbitration and flow-code update calls pass true so that each table type
			// is marked as changed after its tables are dropped.
			DoUpdateFlowColor(true);

			// Arbitration
			if (_arbTable != null)
			{
				_arbTable.Dispose();
				_arbTable = null;
			}
			if (_rsvArbTable != null)
			{
				_rsvArbTable.Dispose();
				_rsvArbTable = null;
			}
			DoUpdateArb(true);

			// Flow encoder
			if (_flowCodeTable != null)
			{
				_flowCodeTable.Dispose();
				_flowCodeTable = null;
			}
			// The code table size is reset together with the table it describes.
			_codeTableSize = 0;
			if (_rsvFlowCodeTable != null)
			{
				_rsvFlowCodeTable.Dispose();
				_rsvFlowCodeTable = null;
			}
			DoUpdateFlowCode(true);

			// Tissue TFA table
			if (_nonCausalRsvTfaTissueTable!=null)
			{
				_nonCausalRsvTfaTissueTable.Dispose();
				_nonCausalRsvTfaTissueTable = null;
			}
			if (_tfaTissueTable != null)				//delete TFA table1
			{
				_tfaTissueTable.Dispose();
				_tfaTissueTable = null;
			}
			if (_rsvTfaTissueTable != null)				//delete TFA table 2
			{
				_rsvTfaTissueTable.Dispose();
				_rsvTfaTissueTable = null;
			}
			_doUpdateTfaTissue = true;

			if (_tfaFlowTable != null)
			{
				_tfaFlowTable.Dispose();
			}
			// Here the slot is nulled unconditionally, outside the null check.
			_tfaFlowTable = null;
			if (_rsvTfaFlowTable != null)
			{
				_rsvTfaFlowTable.Dispose();
				_rsvTfaFlowTable = null;
			}
			_doUpdateTfaFlow = true;


            // PMVI
            if (_pmviTable != null)
            {
                // The PMVI table is disposed, but no PMVI update flag is set in this method.
                _pmviTable.Dispose();
                _pmviTable = null;
            }
        }
		public override bool ChangedTable(CodeTableEnum tableTypeID)
		{
			// The single-argument form checks for changes as of TimeStamp.LastTime.
			return ChangedTable(tableTypeID, TimeStamp.LastTime);
		}

        private void DoUpdatePMVI(bool update = true)
        {
            // Passing false only clears the flag. The PMVI bit in _anyChanges is left as it is.
            _doUpdatePMVI = update;
            if (update) _anyChanges.Set(CDE_DataType.PMVI);
        }

        public override bool ChangedTable(CodeTableEnum tableTypeID, TimeStamp time)
		{
			// In FB mode these checks run before the switch for any requested table, so they can
			// mark categories as changed as a side effect. A wall-filter change marks arbitration,
			// encoder and TFA flow; a PRF change marks the encoder only.
			if (_FBMode)
			{
				if (WallFilterChanged(time))
				{
					SetChangedState(CDE_DataType.ARBITRATION, true);
					SetChangedState(CDE_DataType.FLOWENC, true);
					SetChangedState(CDE_DataType.TFA_FLOW, true);
				}
				if (FlowPRFChanged(time))
					SetChangedState(CDE_DataType.FLOWENC, true);
			}
            switch (tableTypeID)
            {
                case (CodeTableEnum.ALL_TABLES):
                    {
                        // Each category is checked only when enabled, because the Changed* helpers
                        // assert that. The first changed category returns true. PMVI is reachable
                        // only through ALL_TABLES.
                        if (EnabledFor(CDE_DataType.TISSUE) && ChangedColorTableTissue(2)) return true;
                        if (EnabledFor(CDE_DataType.TISSUE2) && ChangedColorTableTissue(1)) return true;
                        if (EnabledFor(CDE_DataType.GRAYSCALE) && ChangedColorTableTissue(0)) return true;
                        if (EnabledFor(CDE_DataType.FLOW) && ChangedColorTableFlow()) return true;
                        if (EnabledFor(CDE_DataType.ARBITRATION) && ChangedArbitrationTable()) return true;
                        if (EnabledFor(CDE_DataType.FLOWENC) && ChangedFlowEncoderTable()) return true;
                        if (EnabledFor(CDE_DataType.TFA_TISSUE) && ChangedTfaTissueTable()) return true;
                        if (EnabledFor(CDE_DataType.TFA_FLOW) && ChangedTfaFlowTable()) return true;
                        if (EnabledFor(CDE_DataType.PMVI) && ChangedColorTablePMVI()) return true;
                        return false;
                    }
                // The single-table cases do not check whether the category is enabled, so asking
                // for a disabled one trips the helper's debug assertion.
                case (CodeTableEnum.ARBITRATION): return ChangedArbitrationTable();
                case (CodeTableEnum.TEXT): return ChangedColorTableTissue(2);
                case (CodeTableEnum.FLOW_ENCODER): return ChangedFlowEncoderTable();
                case (CodeTableEnum.FLOW): return ChangedColorTableFlow();
                case (CodeTableEnum.XAXIS): return ChangedColorTableTissue(1);
                case (CodeTableEnum.PROCESSED_FLOW): return ChangedTfaFlowTable();
                case (CodeTableEnum.PROCESSED_TISSUE): return ChangedTfaTissueTable();
                case (CodeTableEnum.TISSUE): return ChangedColorTableTissue(0);

                default: return false;		// the rest are just "false"
            }
		}

		public override bool GetTable(CodeTableEnum tableTypeID, out ColorTable colorTable, ColorTabFmt format = ColorTabFmt.BITMAP)
		{
			// format is used only by the non-32 tissue, composite and flow getters. The _32 and
			// other cases ignore it, and an unknown id yields null and false.
			switch (tableTypeID)
            {
                case (CodeTableEnum.ARBITRATION):
                    colorTable = GetArbitrationTable();
                    break;
                case (CodeTableEnum.COLOR_AVERAGE):
                    colorTable = GetColorTableTissueComp(format);
                    break;
                case (CodeTableEnum.TEXT):
                    colorTable = GetColorTableTissue(2, format);          // TFBMP2B630124
                    break;
                case (CodeTableEnum.TEXT_32):
                    colorTable = GetColorTableTissue32(2, false);           // TFBMP2A630124
                    break;
                case (CodeTableEnum.FLOW_ENCODER):
                    colorTable = GetFlowEncoderTable();
                    break;
                case (CodeTableEnum.FLOW):
                    colorTable = GetColorTableFlow(format, 0);          // TFBMP1B630130 or TFBMP2B630130
                    break;

                case (CodeTableEnum.FLOW_32):
                    colorTable = GetColorTableFlow32(0);                // TFBMP1A630130
                    break;
                case (CodeTableEnum.XAXIS): colorTable = GetColorTableTissue(1, format);          // TFBMP2B630124
                    break;
                case (CodeTableEnum.XAXIS_32): colorTable = GetColorTableTissue32(1, false);          // TFBMP2A630124
                    break;
                case (CodeTableEnum.PROCESSED_FLOW): colorTable = GetTfaFlowTable();              // TFAFLOW630190, RSVFLOWCODE
                    break;
                case (CodeTableEnum.PROCESSED_TISSUE): colorTable = GetTfaTissueTable();          // TFATISSUE630131, RSVFLOWCODE
                    break;
                case (CodeTableEnum.TISSUE): colorTable = GetColorTableTissue(0, format); break;          // TFBMP1B630124RSV, TFBMP2B630124
                case (CodeTableEnum.TISSUE_32): colorTable = GetColorTableTissue32(0, false); break;         // TFBMP1A630124RSV, TFBMP2A630124
                default: colorTable = null; break;
            }
			return colorTable != null;
		}
		
		public override bool GetColorTable(CDE_DataType tableType, out ColorTable table, BfColorFormat bitmapFormat)
		{
			table = GetColorTable(tableType, bitmapFormat);
			return (table != null);
		}
		public override ColorTable GetColorTable(CDE_DataType tableType, BfColorFormat bitmapFormat)
		{
			// Only 32 bits per pixel is supported. Any other format breaks into an attached
			// debugger, but the same 32-bit table is still returned.
			if (bitmapFormat != BfColorFormat.BPP32)
			{
				Debugger.Break();
			}
			ColorTable ct = null;
			switch (tableType)
			{
				// GRAYSCALE and PWFREQBASE share tissue page 0, and RSVFLOW is flow page 1. Any
				// other type returns null.
				case (CDE_DataType.GRAYSCALE):
				case (CDE_DataType.PWFREQBASE):
					ct = GetColorTableTissue32(0, false); break;
				case (CDE_DataType.FLOW):
					ct = GetColorTableFlow32(0); break;
				case (CDE_DataType.RSVFLOW):
					ct = GetColorTableFlow32(1); break;
				case (CDE_DataType.TISSUE2):
					ct = GetColorTableTissue32(1, false); break;
			}
			return ct;
		}

		private bool ChangedColorTableTissue(int page) 
		{
			// _tissuePageToDataType maps page 0, 1 and 2 back to the category that must be
			// enabled.
			Debug.Assert(EnabledFor(_tissuePageToDataType[page]));
			return (_doUpdateTissue[page]);
		}
		private bool ChangedColorTableFlow() {Debug.Assert(EnabledFor(CDE_DataType.FLOW)); return _doUpdateFlow;}
        private bool ChangedColorTablePMVI() { Debug.Assert(EnabledFor(CDE_DataType.PMVI)); return _doUpdatePMVI; }
        private bool ChangedArbitrationTable() { Debug.Assert(EnabledFor(CDE_DataType.ARBITRATION)); return _doUpdateArb; }
		private bool ChangedFlowEncoderTable() { Debug.Assert(EnabledFor(CDE_DataType.FLOWENC)); return _doUpdateCode; }
        private bool ChangedTfaTissueTable() { Debug.Assert(EnabledFor(CDE_DataType.TFA_TISSUE)); return _doUpdateTfaTissue; }
        private bool ChangedTfaFlowTable() { Debug.Assert(EnabledFor(CDE_DataType.TFA_FLOW)); return _doUpdateTfaFlow; }

        private ColorTable GetBaseColorTableTissue(int page)
        {
            // With ATO on, page 0 always uses the non-RSV base, whatever _useRsvTissue says. Other
            // pages switch to the RSV base when it is in use.
            if (page == 0 && _tissueATO) return _colorTableTissueBase[page];
            else if (_useRsvTissue[page]) return _rsvColorTableTissueBase[page];
            return _colorTableTissueBase[page];
        }

        private ColorTable GetReversedBaseColorTableTissue(int page)
        {
            // This follows the same choice as GetBaseColorTableTissue, but returns the reversed
            // tables.
            if (page == 0 && _tissueATO) return _colorTableReverseTissue[page];
            else if (_useRsvTissue[page]) return _rsvColorTableReverseTissueBase[page];
            return _colorTableReverseTissue[page];
        }

        private ColorTable GetColorTableTissue(int page, ColorTabFmt format)
		{
			Debug.Assert(EnabledFor(_tissuePageToDataType[page]));
			// The lock keeps the update and the slot read together, so another thread cannot clear
			// or replace the slot in between, as DeleteCacheTables would.
			using (new MonitorWait(_encoderMutex))
			{
				UpdateColorTableTissue(page);
				return (_colorTableTissue[page][(int)format]);
			}
		}
		#endregion private methods
	}
}
