/*
 * Declares the timeline pointer control, whose code-behind only calls InitializeComponent to load
 * the content defined in its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using LFSRecord2.Model;

namespace LFSRecord2.View.Structures
{
    /// <summary>
    /// Interaction logic for TimelinePointer
    /// </summary>
    public partial class TimelinePointer : UserControl
    {
        public TimelinePointer()
        {
            InitializeComponent();
        }
    }
}
