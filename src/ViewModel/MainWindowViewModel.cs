using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using LFSRecord2.Model;
using LFSRecord2.Model.Media;
using LFSRecord2.Model.Replay;
using LFSRecord2.View.Dialogs;
using Microsoft.Win32;

namespace LFSRecord2.ViewModel
{
	/// <summary>
	/// The main window's actions that other views call too
	/// </summary>
	public static class MainWindowViewModel
	{
		/// <summary>
		/// Asks for media files (audio or replay data) and adds the ones that load to the project's media bin
		/// </summary>
		public static void ShowImportMediaDialog()
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "Media Files|*.wav;*.aif;*.lfsrd|Audio Files|*.wav;*.aif|LFS Replay Data|*.lfsrd";
			ofd.Multiselect = true;
			ofd.CheckFileExists = true;
			ofd.CheckPathExists = true;
			if (ofd.ShowDialog() != true)
			{
				return;
			}

			foreach (String filePath in ofd.FileNames)
			{
				// Already in the media bin
				if (LfsRecordController.project.HasMediaFile(filePath) > -1)
				{
					continue;
				}

				MediaBase media;
				// The extension match ignores case. Any extension other than .lfsrd is loaded as
				// audio.
				if (String.Equals(Path.GetExtension(filePath), ".lfsrd", StringComparison.OrdinalIgnoreCase))
				{
					media = new MediaReplayData(filePath);
				}
				else
				{
					media = new MediaAudio(filePath);
				}

				// A file that fails to load is reported on its own, and the remaining files are
				// still imported.
				if (media.FileStatus != MediaFileStatus.Loaded)
				{
					MessageBox.Show(Application.Current.MainWindow, Path.GetFileName(filePath) + " :\n\n" + media.FileErrorString, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
					continue;
				}

				LfsRecordController.project.MediaObjects.Add(media);
				LfsRecordController.project.Edited = true;
			}
		}

		/// <summary>
		/// Records the cars of one of the project's replays from LFS (ImportRpdFromLfsDialog),
		/// saves the data as an .lfsrd file the user names and adds that file to the media bin
		/// </summary>
		public static void ShowImportReplayDataFromLFSDialog()
		{
			LfsRecordProject project = LfsRecordController.project;
			ImportRpdFromLfs importRpd = new ImportRpdFromLfs(LfsRecordController.insim);

			// One section per replay the Replay Control layer names; its Time Offset gives
			// the replay time at the first and the last frame of the section
			int lastFrame = (int)(project.ProjectLength * project.FPS);
			foreach (CompLayerBase layer in project.Layers)
			{
				if (layer.LayerType != CompLayerTypes.ReplayControl)
				{
					continue;
				}

				CompLayerPropertyString nameProperty = (CompLayerPropertyString)layer.Properties[(int)CompLayerReplayControl.PropertyTypes.ReplayName];
				CompLayerPropertyBase offsetProperty = layer.Properties[(int)CompLayerReplayControl.PropertyTypes.TimeOffset];
				// With no name keys, the layer's current name covers the whole project, from frame
				// 0 to the last frame.
				if (nameProperty.KeyFrames.Count == 0)
				{
					AddReplaySection(importRpd.RInfo, nameProperty.CurrentValue, (double)offsetProperty.GetValueAtFrame(0), (double)offsetProperty.GetValueAtFrame(lastFrame));
				}
				for (int i = 0; i < nameProperty.KeyFrames.Count; i++)
				{
					int startFrame = nameProperty.KeyFrames[i].FrameNum;
					// A key's section ends one frame before the next key and the last key runs to
					// the project end. With keys at frames 0 and 250 and a last frame of 500, the
					// sections are 0–249 and 250–500.
					int endFrame = (i + 1 < nameProperty.KeyFrames.Count) ? nameProperty.KeyFrames[i + 1].FrameNum - 1 : lastFrame;
					AddReplaySection(importRpd.RInfo, ((CustomStringKeyFrame)nameProperty.KeyFrames[i]).Value, (double)offsetProperty.GetValueAtFrame(startFrame), (double)offsetProperty.GetValueAtFrame(endFrame));
				}
				// Only the first Replay Control layer is read; any later ones are ignored.
				break;
			}

			ImportRpdFromLfsDialog dlg = new ImportRpdFromLfsDialog();
			dlg.DataContext = importRpd;
			dlg.Owner = Application.Current.MainWindow;
			if (dlg.ShowDialog() != true)
			{
				return;
			}

			SaveFileDialog sfd = new SaveFileDialog();
			sfd.Filter = "LFS Replay Data|*.lfsrd";
			sfd.FileName = Path.GetFileNameWithoutExtension(importRpd.RData.ReplayName);
			if (sfd.ShowDialog(Application.Current.MainWindow) != true)
			{
				return;
			}

			try
			{
				importRpd.RData.Save(sfd.FileName);
			}
			catch (Exception ex)
			{
				MessageBox.Show(Application.Current.MainWindow, ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
				// If saving fails, nothing is added to the media bin and the project stays
				// unedited.
				return;
			}

			int mediaIndex = project.HasMediaFile(sfd.FileName);
			if (mediaIndex > -1)
			{
				// That file was already in the media bin and has been overwritten
				project.ReloadMediaObject(project.MediaObjects[mediaIndex]);
			}
			else
			{
				project.MediaObjects.Add(new MediaReplayData(sfd.FileName));
			}
			project.Edited = true;
		}

		/// <summary>
		/// Adds a section for the replay, or widens the section of a replay an earlier key already named
		/// </summary>
		private static void AddReplaySection(Collection<ImportRpdSectionInfo> rInfo, string replayName, double startTime, double endTime)
		{
			// Keys with an empty name add no section.
			if (String.IsNullOrEmpty(replayName))
			{
				return;
			}

			foreach (ImportRpdSectionInfo section in rInfo)
			{
				if (section.ReplayName == replayName)
				{
					// When several keys name the same replay, the section spans from the earliest
					// start to the latest end, with the record times reset to match. Any frames
					// between those keys are recorded too.
					section.ProjectStartTime = section.RecordStartTime = Math.Min(section.ProjectStartTime, startTime);
					section.ProjectEndTime = section.RecordEndTime = Math.Max(section.ProjectEndTime, endTime);
					return;
				}
			}

			rInfo.Add(new ImportRpdSectionInfo
			{
				ReplayName = replayName,
				ProjectStartTime = startTime,
				ProjectEndTime = endTime,
				RecordStartTime = startTime,
				RecordEndTime = endTime
			});
		}
	}
}
