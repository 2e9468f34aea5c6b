// Stand-in for the app server's service marker attribute, which cannot be had here.
// The app server reads it to tell which classes it serves; this one only keeps the flag.
using System;

namespace SelsaRo.U8.Framework.ServiceMarkable
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceVisibleAttribute : Attribute
    {
        public ServiceVisibleAttribute(bool visible)
        {
            Visible = visible;
        }

        public bool Visible { get; private set; }
    }
}
