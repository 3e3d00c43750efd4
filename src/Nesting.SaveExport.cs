/*
 * Writes the nesting to disk and switches the viewer's interactive freeform (drag/rotate)
 * behaviour to suit the current GUI mode. WriteNesting checks the path, takes a write lock and
 * numbers the parts from one shared counter: reconstructions first, then stabilizers, then
 * supports. It then writes either one file per support-connected group of reconstructions (with an
 * optional nesting-info XML) or a single merged file. Setting NestingGUIMode refreshes the
 * geometry of reconstructions and supports when leaving a mode other than None. It then calls one
 * of the SetFreeformSettings methods and sets the mouse-collider states of the material block and
 * supports. The freeform setters share one guard: no scene, no reconstructions or a temporarily
 * hidden nesting leaves the scene unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalNesting
{
	/// <summary>
	/// Defines the properties and functions of a Nesting.
	/// </summary>
	public partial class Nesting : IDisposable, INesting
	{
		#region Save / Export

		/// <summary>
		/// Writes the nesting to the specified file.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <returns>True - if sucess | False - if not</returns>
		public bool WriteNesting(string fileName)
		{
			// Rejects null and any name shorter than three characters before touching the file
			// system; "ab" fails, "a.b" passes.
			if (fileName == null || fileName.Length < 3)
			{
				return false;
			}

			DAccessCheckTimer();

			// Checking if directory exists
			try
			{
				// A bare file name yields an empty directory, which Directory.Exists reports as
				// missing, so the method ends up returning false.
				string directory = System.IO.Path.GetDirectoryName(fileName);
				if (!System.IO.Directory.Exists(directory))
				{
					throw new System.IO.DirectoryNotFoundException(directory);
				}
				// The old target is deleted up front, so any previous content is gone even if the
				// write below fails.
				if (System.IO.File.Exists(fileName))
				{
					// try to delete the file before writing the new separate file
					System.IO.File.Delete(fileName);
				}
			}
			catch (Exception excp)
			{
				// Path problems are reported and turned into a false result; no exception escapes
				// from this step.
				DentalConfig.ErrorReporting.HandleException(new Exception("Unable to access file name: " + fileName, excp), false);
				return false;
			}

			// write nesting
			try
			{
				using (new DentalBaseDotNet.HourGlassHolder())
				{
					// Both the hourglass and the write lock are held for the whole write; a failed
					// lock surfaces as FileSystemMaterialBlockWriteLockFailedException and is
					// handled by the outer catch.
					using (var fileLock = new MaterialBlockLibrary.FileSystemMaterialBlockWriteLock(fileName, "WriteNesting", false))
					{
						//make sure the mesh files are already transformed. It saves time later on.
						ApplyTransformationToAllMeshes();

						var partsToCombine = AllObjects;

						// This exception is raised before the inner try and is not a lock failure,
						// so neither catch in this method handles it and it reaches the caller.
						if (partsToCombine == null || partsToCombine.Count <= 0)
						{
							throw new Exception("WriteNesting called for EmptyNesting");
						}

						// always write exactly last written settings for missing reconstructions
						for (int i = 0; i < partsToCombine.Count; i++)
						{
							// Flushes pending mesh-change events so the metadata written below
							// reflects the current geometry.
							partsToCombine[i].ProcessMeshChangedEvents(true);
						}

						// remove border dummies and don't write border positions
						for (int i = 0; i < partsToCombine.Count; i++)
						{
							if (partsToCombine[i] is MaterialBlockBorderDummy)
							{
								// The index steps back after RemoveAt so the element shifted into
								// slot i is checked too; dummies at 2 and 3 are both removed.
								partsToCombine.RemoveAt(i);
								i--;
								continue;
							}
						}

						#region Write Material Block Stamp Out File
						// When a stamp-out has replaced the block, the pre-stamp-out block is
						// saved as "<fileName>.beforeStampOut<ext>" if its own file is unnamed,
						// missing or the same as the target.
						if (MaterialBlock != null)
						{
							// check is correct order currently
							if (m_MaterialBlockBeforeFirstStampOut != null
								&& ReferenceEquals(MaterialBlock, m_MaterialBlockBeforeFirstStampOut) == false
								&& MaterialBlock.TriangleCount > 0
								&& MaterialBlockBeforeFirstStampOut.TriangleCount > 0)
							{
								var blockFileNameBefore = m_MaterialBlockBeforeFirstStampOut.FileName;
								
								if ( (blockFileNameBefore == null || blockFileNameBefore == "") ||
									 System.IO.File.Exists(blockFileNameBefore) == false ||
									 ArePathsEqual(blockFileNameBefore, fileName))
								{
									// start creation of file
									var blockFileName = fileName + ".beforeStampOut" + DentalData.Config.ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension;

									var mbRetVal = m_MaterialBlockBeforeFirstStampOut.SaveToFile(DentalBaseDotNet.MeshFileFormat.OBJ, blockFileName);

									// set material to new file
									if (mbRetVal == DentalBaseDotNet.RetVal.OK)
									{
										// Only a successful save updates FileNameBeforeStampOut;
										// on failure the block keeps its previous reference.
										MaterialBlock.FileNameBeforeStampOut = blockFileName;
									}
								}
							}

							// you are not allowed to work with transponder collider if transponder can't be read
							MaterialBlockTypeDescriptor mbd = MaterialBlock.MaterialDescriptorInstance;
							// The transponder state is stored only when the descriptor names a
							// collider; otherwise it is cleared to null.
							if (mbd != null &&
								mbd.TransponderCollider != null &&
								mbd.TransponderCollider != "")
							{
								MaterialBlock._TransponderColliderActiveDuringLastWriting = TransponderColliderActive;
							}
							else
							{
								MaterialBlock._TransponderColliderActiveDuringLastWriting = null;
							}
							// The material block takes write ID 0, and the counter below starts at
							// 1 for reconstructions.
							MaterialBlock.UpdateReconstructionMetaDataBeforeWriting(0);

							if (MaterialBlockBorderDummyTop != null)
							{
								MaterialBlockBorderDummyTop.UpdateReconstructionMetaDataBeforeWriting(0);
							}
						}
						#endregion

						List<DentalBaseDotNet.ViewerObject> ignoreDistMarks = new List<DentalBaseDotNet.ViewerObject>();

						// One counter is shared across kinds so IDs never collide. Example:
						// reconstructions A, B and stabilizer S give A=1, B=2; S gets 3 if its
						// reconstruction is valid; the first valid support gets 4.
						int writeID = 1;
						// assign write ids to reconstructions (stabilizers are handled below)
						for (int i = 0; i < Reconstructions.Count; i++)
						{
							var r = Reconstructions[i];
							// Stabilizers are numbered in the next loop so they can depend on
							// their reconstruction already having an ID.
							if (r is Stabilizer)
							{
								continue;
							}
							r.UpdateReconstructionMetaDataBeforeWriting(writeID);
							writeID++;
						}

						for (int i = 0; i < Stabilizers.Count; i++)
						{
							var s = Stabilizers[i];
							var r = s.Reconstruction;
							// A stabilizer gets -1 (not written) if it is empty or disposed, or if
							// its reconstruction is missing, empty, points to another stabilizer
							// or was itself excluded.
							if (s == null || s.IsDisposedViewerObject || s.TriangleCount == 0
								|| r == null || r.TriangleCount == 0 || r.Stabilizer != s
								|| r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0)
							{
								s.UpdateReconstructionMetaDataBeforeWriting(-1);
							}
							else
							{
								s.UpdateReconstructionMetaDataBeforeWriting(writeID);
								writeID++;
							}
						}

						// update distance marks (and remove distance marks)
						foreach (Reconstruction r in Reconstructions)
						{
							// Distance markers of reconstructions from the last written file are
							// switched off and collected so thumbnail creation can ignore them.
							if (r.IsPartOfLastWrittenNestingFile)
							{
								r.UpdateDistanceMarkerState(false);

								if (r.DistanceMarker != null)
								{
									ignoreDistMarks.Add(r.DistanceMarker);
								}
							}
						}

						if (Supports != null)
						{
							// update supports
							for (int i = 0; i < Supports.Count; i++)
							{
								Support s = Supports[i];
								// A support keeps a positive ID only when both of its end
								// reconstructions have IDs of 0 or more; otherwise all three
								// values are set to -1.
								if (s.FromReconstruction == null || s.FromReconstruction.TriangleCount == 0 || s.FromReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0
									|| s.ToReconstruction == null || s.ToReconstruction.TriangleCount < 0 || s.ToReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0)
								{
									s.UpdateReconstructionMetaDataBeforeWriting(-1,-1,-1);
								}
								else
								{
									s.UpdateReconstructionMetaDataBeforeWriting(writeID, s.FromReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile, s.ToReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile);
									writeID++;
								}
							}
						}

						try
						{
							DentalBaseDotNet.RetVal ret = DentalBaseDotNet.RetVal.NOT_SUPPORTED;
							// Extension checks ignore case; ".dentalNestingXML" uses the same
							// per-group writing as ".stlSeparate" and additionally writes the XML.
							bool nestingInfoXMLMode = fileName.ToLowerInvariant().EndsWith(".dentalNestingXML".ToLowerInvariant());

							if (nestingInfoXMLMode ||
								fileName.ToLowerInvariant().EndsWith(".stlSeparate".ToLowerInvariant()))
							{
								// Each pass seeds a group with the first eligible reconstruction
								// not yet written, grows it along supports, writes it, and stops
								// when no seed remains.
								List<Reconstruction> reconstructionsAllreadyMerged = new List<Reconstruction>();
								int fileNameAdd = 0;
								List<Support> nestingInfoSupports = new List<Support>();

								while (true)
								{
									fileNameAdd++;

									List<Reconstruction> reconstructionsAllreadyMergedTemp = new List<Reconstruction>();

									foreach (Reconstruction r in Reconstructions)
									{
										// Seeds must have triangles, a write ID of 0 or more, must
										// not have been written already, must not be border
										// dummies and must not be confidential.
										if (r.TriangleCount == 0 || // some triangles are needed (not sure if needed)
											reconstructionsAllreadyMerged.Contains(r) || // duplicated
											r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0 || //"new" approach,
											r is MaterialBlockBorderDummy //skip material block
											|| r.IsConfidential == true
											)
										{
											continue;
										}

										reconstructionsAllreadyMergedTemp.Add(r);
										reconstructionsAllreadyMerged.Add(r);
										// Only one seed is taken per pass; the loop below adds
										// everything connected to it.
										break; // add just the first reconstruction
									}

									// Group files sit next to the target and use its name without
									// extension, joined with a backslash.
									string storeFileName = System.IO.Path.GetDirectoryName(fileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(fileName);
									string usedReconstructionNamesCombinedNames = "";

									List<Support> supportsAllreadyMerged = new List<Support>();

									// The list grows while it is walked by index, so neighbours of
									// neighbours are visited; for A–S1–B–S2–C, seeding A adds B,
									// then B adds C.
									for (int recID = 0; recID < reconstructionsAllreadyMergedTemp.Count; recID++)
									{
										Reconstruction r = reconstructionsAllreadyMergedTemp[recID];
										r.ApplyTransformationToMesh();

										// save reconstructions
										string name = "";
										// Name sources in order: SaveFileNames joined with "_",
										// then four mesh-data keys in turn, then FileName, else
										// empty. Paths that fail to parse are skipped silently.
										if (r.SaveFileNames != null &&
											r.SaveFileNames.Count > 0)
										{
											foreach (var p in r.SaveFileNames)
											{
												try
												{
													if (name != "")
													{
														name += "_";
													}
													name += System.IO.Path.GetFileNameWithoutExtension(p);
												}
												catch (Exception eee)
												{
												}
											}
										}
										else
										{
											name = r.GetMeshData_String("SubObject_LoadToNestingFileName");
											if (name == null || name == "")
											{
												name = r.GetMeshData_String("SubObject_LoadToNestingFileName_0");
											}
											if (name == null || name == "")
											{
												name = r.GetMeshData_String("SubObject_NestingQueueFileName");
											}
											if (name == null || name == "")
											{
												name = r.GetMeshData_String("SubObject_NestingQueueFileName_0");
											}
											if (name == null || name == "")
											{
												// try normal file name
												name = r.FileName;
												if (name == null || name == "")
												{
													name = "";
												}
											}
										}

										try
										{
											if (usedReconstructionNamesCombinedNames.Length > 0)
											{
												usedReconstructionNamesCombinedNames += "_";
											}
											usedReconstructionNamesCombinedNames += System.IO.Path.GetFileNameWithoutExtension(name);
										}
										catch (Exception eee)
										{
										}

										foreach (var s in r.Supports)
										{
											// Supports without triangles, and supports not
											// attached to r, are skipped; the remaining ones are
											// written with the group even if their other end is
											// the material block.
											if (s.TriangleCount == 0)
											{
												continue;
											}

											Reconstruction otherR = null;
											if (ReferenceEquals(s.FromReconstruction, r))
											{
												otherR = s.ToReconstruction;
											}
											else if (ReferenceEquals(s.ToReconstruction, r))
											{
												otherR = s.FromReconstruction;
											}
											else
											{
												continue;
											}

											if (supportsAllreadyMerged.Contains(s) == false)
											{
												supportsAllreadyMerged.Add(s);
											}

											// The material block and border dummies are never
											// pulled into a group; neighbours also go into the
											// global list so they are not used as seeds again.
											if (otherR != null && !(otherR is MaterialBlock)
												&& !reconstructionsAllreadyMerged.Contains(otherR)
												&& !(otherR is MaterialBlockBorderDummy))
											{
												reconstructionsAllreadyMerged.Add(otherR);
												reconstructionsAllreadyMergedTemp.Add(otherR);
											}
										}
									}

									// The combined name is capped at 200 characters to keep the
									// path short; a 250-character name keeps its first 200.
									if (usedReconstructionNamesCombinedNames.Length > 200)
									{
										usedReconstructionNamesCombinedNames = usedReconstructionNamesCombinedNames.Substring(0, 200);
									}
									storeFileName = storeFileName + "_" + usedReconstructionNamesCombinedNames + ".stl";

									// An empty group means every eligible reconstruction has been
									// written; this is the loop's normal exit.
									if (reconstructionsAllreadyMergedTemp.Count == 0)
									{
										break;
									}

									// save nesting part
									List<DentalBaseDotNet.ViewerObject> objs = new List<DentalBaseDotNet.ViewerObject>();

									foreach (var s in supportsAllreadyMerged)
									{
										objs.Add(s);
									}

									foreach (var r in reconstructionsAllreadyMergedTemp)
									{
										objs.Add(r);
									}

									// The merged mesh is disposed when the using block ends; a
									// null or empty merge ends the method with false.
									using (DentalBaseDotNet.ViewerObject result = DentalBaseDotNet.GreenBody.MergeNestingParts(objs, false))
									{
										if (result == null ||
											result.TriangleCount == 0)
										{
											return false;
										}

										ret = result.SaveToFile(DentalBaseDotNet.MeshFileFormat.OBJ, storeFileName);

										// On ALREADY_EXISTS the save is retried with the full
										// target name plus the pass number, e.g.
										// "x.stlSeparate_2.stl" for the second group.
										if (ret == DentalBaseDotNet.RetVal.ALREADY_EXISTS)
										{
											storeFileName = fileName + "_" + fileNameAdd.ToString() + ".stl";
											ret = result.SaveToFile(DentalBaseDotNet.MeshFileFormat.OBJ, storeFileName);
										}

										if (ret == DentalBaseDotNet.RetVal.OK)
										{
											MaterialBlockLibraryEntry.CreateThumbnailWithRemoveDistanceMarks(true, true, storeFileName, true, false, result, ignoreDistMarks);

											if (nestingInfoXMLMode)
											{
												// write nesting info xml of all groups written so far
												nestingInfoSupports.AddRange(supportsAllreadyMerged);
												// The XML is regenerated on every pass from all
												// reconstructions written so far and the supports
												// accumulated so far, and overwrites fileName, so
												// after the last pass it covers every group.
												// Serialization errors are only reported.
												var nestingInfo = NestingInfoXML.NestingInfo.Generate(this,
													this.MaterialBlock, reconstructionsAllreadyMerged, nestingInfoSupports);
												if (nestingInfo != null)
												{
													try
													{
														var ser = DentalConfig.ConfigBase.GetXmlSerializer(nestingInfo.GetType());
														using (System.IO.StreamWriter file = new System.IO.StreamWriter(fileName))
														{
															ser.Serialize(file, nestingInfo);
														}
													}
													catch (Exception ex)
													{
														DentalConfig.ErrorReporting.HandleException(ex);
													}
												}
											}

											// The material block is saved beside each group file
											// with "_MaterialBlock.obj" appended; a failed save
											// throws, and the catch below turns that into false.
											if (m_MaterialBlock != null && m_MaterialBlock.TriangleCount > 0)
											{
												// write to path of nesting with "_MaterialBlock.obj" attached
												string materialBlockPath = storeFileName + "_MaterialBlock.obj";
												var ret2 = m_MaterialBlock.SaveToFile(DentalBaseDotNet.MeshFileFormat.OBJ, materialBlockPath);

												if (ret2 != DentalBaseDotNet.RetVal.OK)
												{
													throw new System.IO.FileFormatException("WriteNestingFailed:" + ret.ToString());
												}

												MaterialBlockLibraryEntry.CreateThumbnail(true, true, materialBlockPath, true, false, m_MaterialBlock);
											}

										}
										else
										{
											throw new System.IO.FileFormatException("WriteNestingFailed:" + ret.ToString());
										}
									}
								} //end while
							}
							else
							{
								// stamp out handling 
								bool isPartOfMaterialBlockPositionsForCombinedModeEnabled = false;
								// After a stamp-out, the block is swapped for a temporary object
								// holding the pre-stamp-out mesh plus the current block's mesh
								// data, placed at index 0, so the merged file contains the
								// original block geometry.
								DentalBaseDotNet.ViewerObject tmpVO = null;

								if (MaterialBlockBeforeFirstStampOut != null
									&& ReferenceEquals(MaterialBlockBeforeFirstStampOut, MaterialBlock) == false
									&& MaterialBlockBeforeFirstStampOut.TriangleCount > 0 &&
									partsToCombine.Contains(MaterialBlock))
								{
									partsToCombine.Remove(MaterialBlock);

									tmpVO = new DentalBaseDotNet.ViewerObject(MaterialBlock.Viewer);
									tmpVO.SetMeshFrom(MaterialBlockBeforeFirstStampOut, true, true);
									tmpVO.SetMeshData_FromMesh(MaterialBlock, true);
									partsToCombine.Insert(0, tmpVO);

									isPartOfMaterialBlockPositionsForCombinedModeEnabled = true;
								}

								// save whole nesting

								DentalBaseDotNet.ViewerObject result = null;
								try
								{
									result = DentalBaseDotNet.GreenBody.MergeNestingParts(partsToCombine, false);
								}
								finally
								{
									// Runs even if the merge throws: it puts MaterialBlock back at
									// index 0 and disposes the temporary object.
									if (isPartOfMaterialBlockPositionsForCombinedModeEnabled)
									{
										partsToCombine.Remove(tmpVO);
										partsToCombine.Insert(0, MaterialBlock);
									}
									tmpVO?.Dispose();
								}

								if (result == null ||
									result.TriangleCount == 0)
								{
									return false;
								}

								try
								{
									// scale down from deformation tool
									result.ResetMeshDeformationWeights(0);

									int saveUndCutAngleColorRange = 0;
									// The setting only shows a message; undercut data is not
									// written in either case.
									if(DefaultNestingParameters[NestingParam.WriteUndercutAngles] == 1.0d)
									{
										DentalConfig.ExoMessageBox.Show("NestingParam.WriteUndercutAngles is no longer supported. please disable it in nestingparams.xml");
									}

									if (saveUndCutAngleColorRange != 0)
									{
										result.SetMeshData_String("OBJ_STORE_DEFORMATION_WEIGHTS", "true");
									}

									ret = result.SaveToFile(DentalBaseDotNet.MeshFileFormat.OBJ, fileName);
									// The thumbnail is created whatever the save returned; a
									// non-OK result then returns false, and the finally disposes
									// the merged mesh.
									MaterialBlockLibraryEntry.CreateThumbnailWithRemoveDistanceMarks(true, true, fileName, true, false, result, ignoreDistMarks);

									if (saveUndCutAngleColorRange != 0)
									{
										result.SetMeshData_String("OBJ_STORE_DEFORMATION_WEIGHTS", null);
									}

									if (ret != DentalBaseDotNet.RetVal.OK)
									{
										return false;
									}
								}
								finally
								{
									result?.Dispose();
								}
							}

							// In per-group mode ret holds the last group's result; a non-OK value
							// becomes an exception handled just below.
							if (ret != DentalBaseDotNet.RetVal.OK)
							{
								throw new System.IO.FileFormatException("WriteNestingFailed:" + ret.ToString());
							}
						}
						catch (Exception ex)
						{
							try
							{
								// Any failure deletes whatever sits at fileName; errors from that
								// delete are ignored, and the failure is reported with the flag
								// set to true.
								if (System.IO.File.Exists(fileName))
								{
									// remove the partially written file
									System.IO.File.Delete(fileName);
								}
							}
							catch (Exception ex2)
							{
							}
							DentalConfig.ErrorReporting.HandleException(new Exception("MergeNestingParts failed", ex), true);
							return false;
						}

						// Reached only after a successful write: clears collision markers, marks
						// the nesting written and points the block at the new file.
						ClearCNCCollisionMarkers();

						// force activate writenesting status after deformation, if deformation is still active
						// you now can continue deformation.
						NestingForceActivateWrittenStatus(fileName);

						if (MaterialBlock != null)
						{
							MaterialBlock.FileName = fileName;
						}

						welnodor.Maintenance.ExoAppInfo.StatisticsLogUsage("Nesting.WriteNesting");

						// extended mode
						if (DentalData.Config.ApplicationSettings.NestingContentDocumentation == 1)
						{
							NestingContentDocument.WriteNestingDocs(this);
						}

						return true;
					}
				}
			}
			catch (MaterialBlockLibrary.FileSystemMaterialBlockWriteLockFailedException ex)
			{
				// A too-long path behind the lock failure gets its own message; every other lock
				// failure is reported as WriteNestingLockFailed.
				if (ex.InnerException != null && ex.InnerException is System.IO.PathTooLongException)
				{
					DentalConfig.ErrorReporting.HandleException(new Exception("WriteNesting: PathTooLongException occurred while writing nesting to file: " + fileName, ex), false);
				}
				else
				{
					DentalConfig.ErrorReporting.HandleException(new Exception("WriteNestingLockFailed", ex), false);
				}

				return false;
			}
		}
		#endregion

		#region Freeform handling
		/// <summary>
		/// Sets the default freeform settings: Move and Rotate.
		/// </summary>
		public void SetFreeformSettingsDefault()
		{
			// The default freeform mode is move plus rotate.
			this.SetFreeformSettingsMoveAndRotate();
		}

		/// <summary>
		/// Sets the freeform settings to Move
		/// </summary>
		public void SetFreeformSettingsMove()
		{
			// Without a live scene or reconstructions, or while the nesting is temporarily hidden,
			// nothing is changed.
			if (m_scene == null || m_scene.IsDisposed || m_Reconstructions == null || IsTemporaryHiddenNesting)
			{
				return;
			}
			DentalBaseDotNet.FreeformSettings freeformSettings =
				DentalBaseDotNet.FreeformSettings.GetDefaultSettings();

			freeformSettings.type = DentalBaseDotNet.FreeformType.MouseCollider_FreeformImplicit_MouseConstraint;
			freeformSettings.Direction = new DentalBaseDotNet.Vec3(0, 0, 1);
			// RestrictPositioningToZ picks the Z axis instead of the virtual direction for
			// dragging.
			freeformSettings.DirectionType = (RestrictPositioningToZ ? DentalBaseDotNet.FreeformDirectionType.Direction_Z : DentalBaseDotNet.FreeformDirectionType.Direction_Virtual);
			freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.CameraDolly_CenterOfBoundingBox;

			m_scene.FreeformSettings = freeformSettings;
			m_scene.FreeformButtons = DentalBaseDotNet.ViewerMouseButtons.Left;

			foreach (Reconstruction reconstruction in this.Reconstructions)
			{
				// Fixed reconstructions become passive colliders; the others keep their current
				// collider state.
				if (reconstruction is FixedReconstructions || reconstruction.IsPositionFixed == true)
				{
					reconstruction.IsMouseCollider = DentalBaseDotNet.MouseColliderState.IsMouseColliderPassiveHack;
				}
				reconstruction.UpdateVisualizers();
			}

			// The freeform flags are refreshed so they match the new settings.
			UpdateFreeformFlags();
		}

		/// <summary>
		/// Sets the freeform settings to Move and Rotate.
		/// </summary>
		public void SetFreeformSettingsMoveAndRotate()
		{
			if (m_scene == null || m_scene.IsDisposed || m_Reconstructions == null || IsTemporaryHiddenNesting)
			{
				return;
			}
			DentalBaseDotNet.FreeformSettings freeformSettings =
				DentalBaseDotNet.FreeformSettings.GetDefaultSettings();

			// Same as move-only mode except that the freeform type also allows rotation.
			freeformSettings.type = DentalBaseDotNet.FreeformType.MouseCollider_FreeformImplicit_MouseRotConstraint;
			freeformSettings.Direction = new DentalBaseDotNet.Vec3(0, 0, 1);
			freeformSettings.DirectionType = (RestrictPositioningToZ ? DentalBaseDotNet.FreeformDirectionType.Direction_Z : DentalBaseDotNet.FreeformDirectionType.Direction_Virtual);
			freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.CameraDolly_CenterOfBoundingBox;

			m_scene.FreeformSettings = freeformSettings;
			m_scene.FreeformButtons = DentalBaseDotNet.ViewerMouseButtons.Left;

			foreach (Reconstruction reconstruction in this.Reconstructions)
			{
				if (reconstruction is FixedReconstructions || reconstruction.IsPositionFixed == true)
				{
					reconstruction.IsMouseCollider = DentalBaseDotNet.MouseColliderState.IsMouseColliderPassiveHack;
				}
				reconstruction.UpdateVisualizers();
			}

			UpdateFreeformFlags();
		}

		/// <summary>
		/// Sets the freeform for supports.
		/// </summary>
		public void SetFreeformSettingsForSupports()
		{
			if (m_scene == null || m_scene.IsDisposed || m_Reconstructions == null || IsTemporaryHiddenNesting)
			{
				return;
			}
			DentalBaseDotNet.FreeformSettings freeformSettings =
				DentalBaseDotNet.FreeformSettings.GetDefaultSettings();

			// In support modes the drag direction is zero and no reconstruction may be freeformed.
			freeformSettings.type = DentalBaseDotNet.FreeformType.MouseCollider_FreeformImplicit_SpecialSupport2_Hack;
			freeformSettings.Direction = new DentalBaseDotNet.Vec3(0, 0, 0);
			freeformSettings.DirectionType = DentalBaseDotNet.FreeformDirectionType.Direction_Virtual;
			freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.CameraDolly_CenterOfBoundingBox;

			m_scene.FreeformSettings = freeformSettings;
			m_scene.FreeformButtons = DentalBaseDotNet.ViewerMouseButtons.Left;

			foreach (Reconstruction reconstruction in this.Reconstructions)
			{
				if (reconstruction is FixedReconstructions || reconstruction.IsPositionFixed == true)
				{
					reconstruction.IsMouseCollider = DentalBaseDotNet.MouseColliderState.IsMouseColliderPassiveHack;
				}
				reconstruction.FreeformingAllowed = false;
				reconstruction.UpdateVisualizers();
			}

			foreach (Support s in this.Supports)
			{
				s.UpdateFreeformFlag();

				// Removing before adding keeps exactly one subscription even when this method runs
				// repeatedly.
				s.OnMeshChanged -= supportFreeform_OnMeshChanged;
				s.OnMeshChanged += supportFreeform_OnMeshChanged;
			}
		}

		/// <summary>
		/// Sets the freeform settings for HolderClampOnAreaDefinitions.
		/// </summary>
		public void SetFreeformSettingsForHolderClampOpenAreaDefinitions()
		{
			// Resetting to None first makes every reconstruction a normal collider before this
			// mode is applied.
			this.SetFreeformSettingsNone();

			if (m_scene == null || m_scene.IsDisposed || m_Reconstructions == null || IsTemporaryHiddenNesting)
			{
				return;
			}
			DentalBaseDotNet.FreeformSettings freeformSettings =
				DentalBaseDotNet.FreeformSettings.GetDefaultSettings();

			freeformSettings.type = DentalBaseDotNet.FreeformType.MouseCollider_FreeformImplicit_MouseConstraint;
			freeformSettings.Direction = new DentalBaseDotNet.Vec3(0, 0, 0);
			freeformSettings.DirectionType = DentalBaseDotNet.FreeformDirectionType.Direction_Virtual;
			freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.CameraDolly_CenterOfBoundingBox;

			m_scene.FreeformSettings = freeformSettings;
			m_scene.FreeformButtons = DentalBaseDotNet.ViewerMouseButtons.Left;

			// reconstructions are plain mouse colliders and not moveable in this mode
			foreach (Reconstruction reconstruction in this.Reconstructions)
			{
				// Reconstructions are normal colliders and not movable; the holder-clamp UI is
				// shown only on those that use a definition.
				reconstruction.IsMouseCollider = DentalBaseDotNet.MouseColliderState.IsMouseColliderNormal;
				reconstruction.FreeformingAllowed = false;
				reconstruction.UpdateVisualizers();

				if (reconstruction.HolderClampOpenAreaDefinitionUsedInReconstruction == true)
				{
					reconstruction.HolderClampOpenArea_ShowUIElements();
				}
				else
				{
					reconstruction.HolderClampOpenArea_HideUIElements();
				}
			}

			foreach (Support s in this.Supports)
			{
				s.UpdateFreeformFlag();
			}
		}

		void supportFreeform_OnMeshChanged(DentalBaseDotNet.ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged,
			bool VertexPositionDataChanged,
			bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
		{
			// Mesh changes from objects other than supports are ignored.
			if (objThatChanged is Support == false)
				return;

			Support s = objThatChanged as Support;

			if (IsTemporaryHiddenNesting)
			{
				return;
			}

			var memGUIMode = NestingGUIMode;

			// Runs only when the viewer has marked this support as freeformed; the mark is cleared
			// once handled.
			if ((s.GetMeshData_Int("ViewerFreeformingChangedThisSupport") ?? 0) != 0)
			{
				// finished logic..
				if (MeshCoordinateSystemTransformationChanged)
				{
					NestingInvalidateWrittenStatus(false, false);
				}

				// While a mouse button is held during an active freeform drag, the event is
				// deferred: setting sendLaterAgainPlease delivers it again, and the scene is kept
				// drawing. This does not apply in None or ArrangeObjects mode.
				if (System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.None
					&& Scene.FreeformObjectsCurrentlyActive.Count > 0
					&& NestingGUIMode != DentalNesting.NestingGUIMode.None
					&& memGUIMode != DentalNesting.NestingGUIMode.ArrangeObjects
					)

				{
					sendLaterAgainPlease = true;
					Scene.IdleMode = false;
					Scene.EnforceDrawSoon();
					return;
				}

				// reset for next create support
				s.SetMeshData_Int("ViewerFreeformingChangedThisSupport", null);

				// After the drag ends, the nesting settings (disconnect after milling, diameter,
				// minimum diameter) are applied again before the support is updated.
				s.DisconnectAfterMillingSetFromNestingSettings(true, true);
				s.DiameterSetFromNestingSettings();

				s.DiameterMinimumAllowed = GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum);
				s.Update(false);

				Scene.EnforceDrawSoon();
			}
		}

		/// <summary>
		/// Updates the freeform flags of all reconstructions.
		/// </summary>
		public void UpdateFreeformFlags()
		{
			// Same guard as the setters, so flags are never updated on a missing or hidden scene.
			if (m_scene == null || m_scene.IsDisposed || m_Reconstructions == null || IsTemporaryHiddenNesting)
			{
				return;
			}

			foreach (Reconstruction reconstruction in this.Reconstructions)
			{
				reconstruction.UpdateFreeformFlag();
			}

			foreach (Support sup in this.Supports)
			{
				sup.UpdateFreeformFlag();
			}
		}

		/// <summary>
		/// Sets the freeform settings to None.
		/// </summary>
		public void SetFreeformSettingsNone()
		{
			if (m_scene == null || m_scene.IsDisposed || IsTemporaryHiddenNesting)
			{
				return;
			}

			// The buttons are cleared before the reconstruction check, so freeforming stops even
			// when there are no reconstructions.
			m_scene.FreeformButtons = DentalBaseDotNet.ViewerMouseButtons.None;

			if (m_Reconstructions == null)
			{
				return;
			}

			foreach (Reconstruction reconstruction in this.Reconstructions)
			{
				reconstruction.IsMouseCollider = DentalBaseDotNet.MouseColliderState.IsMouseColliderNormal;
				reconstruction.UpdateVisualizers();
			}

			UpdateFreeformFlags();
		}
		#endregion

		/// <summary>
		/// Gets a value indicating whether the nesting is in premill mode aready (requires freeform dragging of data).
		/// </summary>
		/// <value>
		/// <c>true</c> if [in premill abutment mode]; otherwise, <c>false</c>.
		/// </value>
		public bool InPremillAbutmentMode
		{
			get
			{
				// True only when preform placement is used and the block is a premill abutment
				// with a material descriptor name set.
				return (MaterialBlock != null && this.PreformPlacementUsed == true 
					&& MaterialBlock.MaterialDescriptor != null && MaterialBlock.IsPremillAbutment == true);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the nesting is in preform placement mode
		/// </summary>
		public bool PreformPlacementUsed
		{
			get
			{
				return (MaterialBlock != null && MaterialBlock.PreformPlacementUsed == true);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the preform placement requires a support
		/// </summary>
		public bool PreformPlacementRequiresSupport
		{
			get
			{
				if (this.PreformPlacementUsed == false || (MaterialBlock == null))
				{
					return false;
				}

				// Falls back to looking the descriptor up by name when no instance is loaded; if
				// neither exists, the result is false.
				var d = MaterialBlock.MaterialDescriptorInstance;
				if (d == null)
				{
					// use currewnt used material block beforehand, for the nesting modules were its not loaded...
					d = MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialBlock.MaterialDescriptor);
					if (d == null)
					{
						return false;
					}

				}
				return d.PreformPlacementRequiresSupport;
			}
		}

		public bool PreformPlacementRequiresSupportInteractive
		{
			get
			{
				// Unlike PreformPlacementRequiresSupport this has no lookup by name, so a missing
				// descriptor instance gives false.
				if (this.PreformPlacementUsed == false || (MaterialBlock == null) || PreformPlacementRequiresSupport == false)
				{
					return false;
				}

				var d = MaterialBlock.MaterialDescriptorInstance;
				if (d == null)
				{
					return false;
				}

				return !d.IsPremillAbutmentWithSupportAroundScrewChannel;
			}
		}

		public bool? IsVirtualGingivaDesignMode
		{
			get
			{
				// Tri-state: false when there are none or none use virtual gingiva, null when
				// mixed, true when all do; with 3 reconstructions of which 2 use it, the result is
				// null.
				if (m_Reconstructions == null)
				{
					return false;
				}
				if (m_Reconstructions.Count <= 0)
				{
					return false;
				}
				int c = m_Reconstructions.Count(r => r.HasVirtualGingivaDesign);
				if (c <= 0)
				{
					return false;
				}
				if (m_Reconstructions.Count > c)
				{
					return null;
				}
				return true;
			}
		}

		/// <summary>
		/// The <see cref="NestingGUIMode"/> property sets / returns the current GUI Mode.
		/// </summary>
		public NestingGUIMode NestingGUIMode
		{
			get
			{
				return m_NestingGUIMode;
			}
			set
			{
				// Refresh work runs only on a real change away from a mode other than None;
				// switching from None is cheap.
				bool doEnforceEvents = m_NestingGUIMode != value && m_NestingGUIMode != NestingGUIMode.None;

				// A using statement on null is allowed, so the hourglass appears only when the
				// refresh runs.
				using (doEnforceEvents ? new DentalBaseDotNet.HourGlassHolder() : null)
				{
					// Render effects are rebuilt when entering or leaving holder-clamp mode,
					// provided the scene is initialized and the nesting is not hidden.
					bool doUIRecreationForRenderEffects = (
						((m_NestingGUIMode != value && m_NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions) || value == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions)
						&& IsTemporaryHiddenNesting == false && Scene != null && Scene.IsInitialized);

					if (doUIRecreationForRenderEffects && doEnforceEvents)
					{
						RemoveRenderEffects();
					}

					SnapReconstructionInterativeReset();

					if (doEnforceEvents)
					{
						// The mode is None during the refresh, so supportFreeform_OnMeshChanged
						// does not defer events it triggers.
						m_NestingGUIMode = NestingGUIMode.None;

						// don't enforce UI transactions
						Scene.FreeformSetIgnoreEventsForThisNumberOfMilliSeconds(100);
						Scene.FreeformRestartNow();

						foreach (Reconstruction r in m_Reconstructions)
						{
							// update geometry

							r.ApplyTransformationToMesh();
							r.ProcessMeshChangedEvents(true);
							r.InitMeshAccelerators();
						}

						foreach (Support r in m_Supports)
						{
							// update geometry
							r.ProcessMeshChangedEvents(true);
							r.InitMeshAccelerators();
						}

						// enforce recreation of Support Present, in case the diameter has changed...
						ResetCreateSupportMarker();

						//disable distance markers
						foreach (Reconstruction r in m_Reconstructions)
						{
							r.UpdateDistanceMarkerState(false);
						}

						UpdateSupports(true, true, false, null);
					}

					m_NestingGUIMode = value;

					bool spinnerActive = false;
					// Each mode maps to a freeform setter; spinnerActive decides whether supports
					// can be clicked.
					switch (m_NestingGUIMode)
					{
						case NestingGUIMode.None:
							SetFreeformSettingsNone();
							spinnerActive = true;
							break;
						case NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions:
							SetFreeformSettingsForHolderClampOpenAreaDefinitions();
							spinnerActive = false;
							break;
						case NestingGUIMode.ArrangeObjects:
							SetFreeformSettingsDefault();
							spinnerActive = false;
							break;
						case NestingGUIMode.ModifySupports:
							SetFreeformSettingsForSupports();
							spinnerActive = true;
							break;
						case NestingGUIMode.DeleteSupports:
							SetFreeformSettingsForSupports();
							spinnerActive = true;
							break;
						case NestingGUIMode.CreateSupports:
							SetFreeformSettingsForSupports();
							spinnerActive = false;
							break;
						default:
							SetFreeformSettingsForSupports();
							spinnerActive = true;
							break;
					}

					if (MaterialBlock != null)
					{
						// The material block is a passive collider with backface culling, whatever
						// the mode.
						m_MaterialBlock.IsMouseCollider = DentalBaseDotNet.MouseColliderState.IsMouseColliderPassiveHack;
						MaterialBlock.TriangleBackfaceCulling = true;
					}

					if (m_MaterialBlockSupportHolderArea != null)
					{
						m_MaterialBlockSupportHolderArea.TriangleBackfaceCulling = false;
						m_MaterialBlockSupportHolderArea.IsMouseCollider = DentalBaseDotNet.MouseColliderState.IsMouseColliderNormal;
					}

					// #11027
					foreach (Support s in m_Supports)
					{
						// Supports are normal colliders when spinnerActive is set, otherwise
						// passive; in CreateSupports and ArrangeObjects they are passive.
						s.IsMouseCollider = spinnerActive ? DentalBaseDotNet.MouseColliderState.IsMouseColliderNormal : DentalBaseDotNet.MouseColliderState.IsMouseColliderPassiveHack;
					}

					if (doEnforceEvents)
					{
						UpdateVisualizers();
					}

					// Colours and surface visualization are refreshed; render effects are restored
					// only if they were removed above.
					if (doUIRecreationForRenderEffects == true && Scene != null)
					{
						UpdateNestingColorsOfReconstructions();
						UpdateSurfaceVisualizationMode(true);

						if (doEnforceEvents)
						{
							UpdateRenderEffects(); // set back
						}

						Scene.EnforceDrawSoon();
					}
				}
			}
		}
	}
}
