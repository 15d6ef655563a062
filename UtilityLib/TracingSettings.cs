/*
 * Holds the tracing options that TracingManager reads, and raises a property-change notice through
 * the base class only when a value actually changes. It reads and writes its values as XML in a
 * fixed order, and Clone copies them into a new instance.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace UtilityLib
{
    public class TracingSettings : BaseSettings
    {
        bool _autoFlush;
        bool _realTime;
        TraceLevel _level;

        public bool AutoFlush
        {
            get
            {
                return _autoFlush;
            }
            set
            {
                if (_autoFlush != value)
                {
                    _autoFlush = value;
                    OnPropertyChanged("AutoFlush");
                }
            }
        }

        public bool RealTime
        {
            get
            {
                return _realTime;
            }
            set
            {
                if (_realTime != value)
                {
                    _realTime = value;
                    OnPropertyChanged("RealTime");
                }
            }
        }

        public TraceLevel Level
        {
            get
            {
                return _level;
            }
            set
            {
                if (_level != value)
                {
                    _level= value;
                    OnPropertyChanged("Level");
                }
            }
        }     

        public TracingSettings()
        {
        }
        
        public override XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Values are read in the order WriteXml writes them (AutoFlush, RealTime, Level), so the
        /// two methods must change together. The first Read moves off the wrapper's start node, and
        /// the last moves one node past the values.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            reader.Read();
            AutoFlush = GetValue<bool>(reader);
            RealTime = GetValue<bool>(reader);
            Level = GetValue<TraceLevel>(reader);
            reader.Read();
        }

        public override void WriteXml(XmlWriter writer)
        {
            SetValue<bool>(writer, AutoFlush);
            SetValue<bool>(writer, RealTime);
            SetValue<TraceLevel>(writer, Level);
        }

        /// <summary>
        /// The copy is set through the properties, so a fresh copy raises change notices only for
        /// values that differ from the defaults.
        /// </summary>
        public override object Clone()
        {
            return new TracingSettings()
            {
                AutoFlush = this.AutoFlush,
                RealTime = this.RealTime,
                Level = this.Level
            };
        }
    }
}
