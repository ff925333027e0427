/*
 * Carries scrap data: a value named custKey, a device id, name and type, a result code with result
 * and error messages, an array of ScrapEbook entries and a server time kept as text. Every
 * property reads and writes its own private backing field with no checks or conversion, so
 * whatever is assigned is returned as it was given.
 */
namespace GalriTix
{
    public class Scrap
    {
        
        private int custKeyField;
        
        private string deviceIdField;
        
        private string deviceNameField;

        private string deviceTypeField;

        /// <summary>
        /// Holds the default value of ResultCode until it is set.
        /// </summary>
        private ResultCode resultCodeField;

        private string resultMessageField;

        private string errorMessageField;

        /// <summary>
        /// Stays null until it is assigned; nothing in this class creates an empty array, so
        /// readers must handle null.
        /// </summary>
        private ScrapEbook[] scrapEbookListField;
        
        private string serverTimeField;

        public int custKey
        {
            get
            {
                return this.custKeyField;
            }
            set
            {
                this.custKeyField = value;
            }
        }
        
        public string deviceId
        {
            get
            {
                return this.deviceIdField;
            }
            set
            {
                this.deviceIdField = value;
            }
        }
        
        public string deviceName
        {
            get
            {
                return this.deviceNameField;
            }
            set
            {
                this.deviceNameField = value;
            }
        }
        
        public string deviceType
        {
            get
            {
                return this.deviceTypeField;
            }
            set
            {
                this.deviceTypeField = value;
            }
        }
        
        public ResultCode resultCode
        {
            get
            {
                return this.resultCodeField;
            }
            set
            {
                this.resultCodeField = value;
            }
        }
        
        public string resultMessage
        {
            get
            {
                return this.resultMessageField;
            }
            set
            {
                this.resultMessageField = value;
            }
        }
        
        public string errorMessage
        {
            get
            {
                return this.errorMessageField;
            }
            set
            {
                this.errorMessageField = value;
            }
        }
        
        public ScrapEbook[] scrapEbookList
        {
            get
            {
                return this.scrapEbookListField;
            }
            set
            {
                this.scrapEbookListField = value;
            }
        }
        
        public string serverTime
        {
            // The server time is stored as a string, so any parsing into a date or time happens
            // outside this class.
            get
            {
                return this.serverTimeField;
            }
            set
            {
                this.serverTimeField = value;
            }
        }
    }
}
