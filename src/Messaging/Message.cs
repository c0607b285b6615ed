/*
 * Base for named messages that serialize themselves to a JdBinaryWriter; Write calls WriteImpl.
 */
using System;

namespace RallaRia.Core.Messaging
{
    public abstract class Message
    {

        public abstract String Name { get; }

        protected abstract void WriteImpl(IO.JdBinaryWriter writer);

        public void Write(IO.JdBinaryWriter writer)
            { WriteImpl(writer); }

    }
}
