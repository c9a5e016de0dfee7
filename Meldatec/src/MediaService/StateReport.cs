using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Meldatec.MediaService
{
    [Serializable]
    [XmlType(Namespace = "http://dataaccessservice.meldatec.com/")]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "2.0.50727.3053")]
    [DebuggerStepThrough()]
    public class StateReport : MeldatecObject
    {
        private long state_report_idField;
        private ReportType report_typeField;
        private ReportSubType sub_typeField;
        private System.DateTime time_takenField;
        private double valueField;

        #region serializable properties
        public long state_report_id
        {
            get
            {
                return this.state_report_idField;
            }
            set
            {
                this.state_report_idField = value;
            }
        }

        public ReportType report_type
        {
            get
            {
                return this.report_typeField;
            }
            set
            {
                this.report_typeField = value;
            }
        }

        public ReportSubType sub_type
        {
            get
            {
                return this.sub_typeField;
            }
            set
            {
                this.sub_typeField = value;
            }
        }

        public System.DateTime time_taken
        {
            get
            {
                return this.time_takenField;
            }
            set
            {
                this.time_takenField = value;
            }
        }

        public double value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
        #endregion
    }
}
