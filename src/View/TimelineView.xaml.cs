using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LFSRecord2.Events;
using LFSRecord2.Model;
using Microsoft.Practices.Composite.Presentation.Events;

namespace LFSRecord2.View
{
    /// <summary>
    /// The timeline: the layer rows on the left, their key tracks at 1 pixel per frame on the right,
    /// with the frame ruler and the playhead above them, and the audio layers below
    /// </summary>
    public partial class TimelineView : UserControl
    {
        private bool _isSetUp;
        private int _numFrames = -1;
        private byte _fps;
        private double _dragStartX;
        private int _keysMoved;

        public TimelineView()
        {
            InitializeComponent();
        }

        private void TimelineView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isSetUp)
                return;
            _isSetUp = true;

            DataContext = LfsRecordController.project;
            LfsRecordController.project.PropertyChanged += Project_PropertyChanged;
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Subscribe(OnFrameIndexChanged, ThreadOption.UIThread);
            SetFrameIndex(LfsRecordController.FrameIndex);
        }

        private void Project_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ProjectLength" || e.PropertyName == "FPS")
                SetFrameIndex(LfsRecordController.FrameIndex);
        }

        private void OnFrameIndexChanged(FrameIndexChangedEventArgs e)
        {
            SetFrameIndex(e.NewFrameIndex);
        }

        /// <summary>
        /// Puts the playhead on the frame, after sizing the tracks and the ruler to the project's length if it changed
        /// </summary>
        private void SetFrameIndex(int frame)
        {
            LfsRecordProject project = LfsRecordController.project;
            int numFrames = (int)(project.ProjectLength * project.FPS);

            if (numFrames != _numFrames || project.FPS != _fps)
            {
                _numFrames = numFrames;
                _fps = project.FPS;
                TrackArea.Width = numFrames + 10;

                // a time label every whole number of seconds, at least 60 pixels apart
                int step = project.FPS * ((59 + project.FPS) / project.FPS);
                var ticks = new List<int>();
                for (int f = 0; f <= numFrames; f += step)
                    ticks.Add(f);
                RulerTicks.ItemsSource = ticks;
            }

            Playhead.Margin = new Thickness(frame - 5, 0, 0, 0);
        }

        private void Ruler_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            int frame = Math.Max(0, Math.Min(_numFrames, (int)e.GetPosition(Ruler).X));

            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs
            {
                Sender = this,
                NewFrameIndex = frame,
                UpdateCurrentValues = true,
                UpdateReplayPosition = true
            });
        }

        private void KeyImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            var keyFrame = (CustomKeyFrame)((FrameworkElement)sender).DataContext;
            bool shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            if (!keyFrame.IsSelected)
            {
                // Deselect all if shift keys are not pressed
                if (!shiftDown)
                    LfsRecordController.project.DeselectAll();

                keyFrame.IsSelected = true;
                keyFrame.ParentLayer.IsSelected = true;
            }
            else if (shiftDown)
            {
                keyFrame.IsSelected = false;
                return;
            }

            // Drag the selected keys; listen on the main window not to lose the mouse outside of the key
            _dragStartX = e.GetPosition(TrackArea).X;
            _keysMoved = 0;
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseUp += KeyImage_MouseUp;
            Application.Current.MainWindow.MouseMove += KeyImage_MouseMove;
        }

        private void KeyImage_MouseMove(object sender, MouseEventArgs e)
        {
            // whole frames since the last move
            int offset = (int)(e.GetPosition(TrackArea).X - _dragStartX);
            if (offset == 0)
                return;

            // don't allow keys to move to negative frame numbers
            int firstFrame = LfsRecordController.project.GetFirstSelectedFrameNum();
            if (firstFrame + offset < 0)
                offset = -firstFrame;

            _dragStartX += offset;
            if (offset == 0)
                return;

            _keysMoved += offset;
            LfsRecordController.project.MoveSelectedKeyFrames(offset);

            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs
            {
                Sender = this,
                PropertyType = "FrameNum",
                UpdateCurrentValues = true
            });
        }

        private void KeyImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            Application.Current.MainWindow.ReleaseMouseCapture();
            Application.Current.MainWindow.MouseUp -= KeyImage_MouseUp;
            Application.Current.MainWindow.MouseMove -= KeyImage_MouseMove;

            if (_keysMoved != 0)
            {
                // Delete keyframes hidden behind the moved ones, then record the move for undo / redo
                LfsRecordController.project.DeleteOverlappingKeyFrames();
                LfsRecordController.project.SubmitUserActionMoveSelectedKeyFrames(_keysMoved);
                LfsRecordController.CreateUndoLevel();
            }
        }
    }
}
