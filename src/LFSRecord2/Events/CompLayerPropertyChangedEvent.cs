using Microsoft.Practices.Composite.Presentation.Events;
using System.Windows.Media.Animation;
using Microsoft.Practices.Composite.Events;
using LFSRecord2.Model;
using LFSRecord2.Structures;
using System.Windows.Media.Media3D;
using System.Windows;
using LFSRecord2.Model.RenderObjects;
using LFSRecord2.Model.Resources;

namespace LFSRecord2.Events
{
    public class FPSChangedEvent : CompositePresentationEvent<byte>
    {
        public FPSChangedEvent() : base()
        {
        }
    }
}
