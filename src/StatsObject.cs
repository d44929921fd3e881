namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using TELNOVO.PaymentTransactionEngine.HostDrivers;

    internal class StatsObject
    {
        public enum Field
        {
            ManualSuccess,
            MsrSwipeSuccess,
            MsrReadError,
            MsrTapSuccess,
            EmvInsertSuccess,
            EmvTapSuccess,
            EmvReadError,
            EmvPinEntryError,
            EmvOfflineDecline,
            EmvTechnicalFallback,
        }

        Dictionary<Field, int> _statsObjList;
        string _filename;

        public StatsObject(String filename)
        {
            _filename = filename;

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(_filename)))
                    Directory.CreateDirectory(Path.GetDirectoryName(_filename));
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CreateDirectoryError) + ": " + ex.Message, ex.GetType().Name);
            }

            try
            {
                if (File.Exists(_filename))
                {
                    FileStream fs = new FileStream(_filename, FileMode.Open);
                    fs.Close();
                    _statsObjList = ReadStatsObject(_filename);
                }

                if (_statsObjList == null)
                {
                    _statsObjList = new Dictionary<Field, int>();
                    foreach (Field field in Enum.GetValues(typeof(Field)))
                        _statsObjList.Add(field, 0);
                    
                    SaveStatsObj(_filename, _statsObjList);
                }

            }
            catch (Exception ex)
            {
                if (File.Exists(_filename))
                {
                    string errFile = _filename + ".error";
                    if (File.Exists(errFile))
                        File.Delete(errFile);

                    File.Move(_filename, errFile);
                }
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.OpenStatsFileError) + ": " + filename + ": " + ex.Message, ex.GetType().Name);
            }
        }

        public void Increment(Field field)
        {
            _statsObjList[field]++;
        }

        public void Save()
        {
            SaveStatsObj(_filename, _statsObjList);
        }

        public Dictionary<string, int> RetrieveStats()
        {
            Dictionary<string, int> stats = new Dictionary<string, int>();

            foreach (KeyValuePair<Field, int> x in _statsObjList)
                stats.Add(x.Key.ToString(), x.Value);

            return stats;
        }

        public void Reset()
        {
            foreach (Field field in Enum.GetValues(typeof(Field)))
                _statsObjList[field] = 0;

            Save();
        }

        private static void SaveStatsObj(string filename, Dictionary<Field, int> statsObj)
        {
            if (statsObj == null || statsObj.Count == 0)
                return;

            XmlDocument XMLDoc = new XmlDocument();
            XMLDoc.AppendChild(XMLDoc.CreateXmlDeclaration("1.0", "utf-8", null));

            XmlNode newConfig = XMLDoc.CreateElement("PTxEngineStats");
            XMLDoc.AppendChild(newConfig);

            // Insert comment to mark file
            XmlComment xc = XMLDoc.CreateComment(PTxCoreProperties.xmlCommentText);
            XMLDoc.InsertBefore(xc, newConfig);

            // Insert the version attribute
            XmlAttribute xa = XMLDoc.CreateAttribute("PTxCoreVersion");
            xa.Value = PTxCoreProperties.Version;
            newConfig.Attributes.Append(xa);

            foreach (KeyValuePair<Field, int> x in statsObj)
            {
                XmlNode xmlStat = XMLDoc.CreateElement("Stat");
                xmlStat.InnerText = x.Value.ToString();
                XmlAttribute xa1 = XMLDoc.CreateAttribute("Field");
                xa1.Value = x.Key.ToString();
                xmlStat.Attributes.Append(xa1);
                newConfig.AppendChild(xmlStat);
            }

            XMLDoc.Save(filename);
        }

        private static Dictionary<Field, int> ReadStatsObject(String filename)
        {
            if (filename == null || filename.Length == 0)
                throw new PTxCoreException("Empty Filename");

            Dictionary<Field, int> statsObj = new Dictionary<Field, int>();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(filename);
            XmlNodeList statsList = xmlDoc.SelectNodes("PTxEngineStats");
            if (statsList.Count > 0)
            {
                XmlNodeList statsNodes = statsList[0].SelectNodes("Stat");

                foreach (XmlNode xmlNode in statsNodes)
                {
                    Field field;
                    if (Enum.TryParse<Field>(xmlNode.Attributes[0].InnerText, out field) == true)
                        statsObj.Add(field, Convert.ToInt32(xmlNode.InnerText));
                }
            }

            foreach (Field field in Enum.GetValues(typeof(Field)))
            {
                if (statsObj.ContainsKey(field) == false)
                    statsObj.Add(field, 0);
            }

            return statsObj;
        }
    }
}
