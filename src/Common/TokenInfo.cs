/*
 * Holds four strings, model, label, serial number and slot id, as plain get/set properties over
 * backing fields.
 */
namespace Common
{
    public class TokenInfo
    {
        public string model
        {
            get
            {
                return _model;
            }
            set
            {
                _model = value;
            }
        }
        public string Label
        {
            get
            {
                return _Label;
            }
            set
            {
                _Label = value;
            }
        }
        public string SerialNumber
        {
            get
            {
                return _SerialNumber;
            }
            set
            {
                _SerialNumber = value;
            }
        }
        public string SlotId
        {
            get
            {
                return _SlotId;
            }
            set
            {
                _SlotId = value;
            }
        }
        /// <summary>
        /// Each field starts as its property name in brackets, so a property that was never set
        /// reads back as, for example, "[SlotId]" instead of null.
        /// </summary>
        private string _model = "[model]";
        private string _Label = "[Label]";
        private string _SerialNumber = "[SerialNumber]";
        private string _SlotId = "[SlotId]";
    }
}
