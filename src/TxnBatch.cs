using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Data.SqlServerCe;
using System.IO;
using System.Data.SqlClient;
using System.Xml;
using System.Security.Cryptography;
using TELNOVO.PaymentTransactionEngine.HostDrivers;
using System.Management;
using static TELNOVO.PaymentTransactionEngine.PTxCore;

namespace TELNOVO.PaymentTransactionEngine
{
    internal class TxnBatch
    {
        string _databaseFolder;
        string _databasePassword;

        const int ProcessingFlagSafNotProcessed = 1;
        const int ProcessingFlagVoided = 2;
        const int ProcessingFlagCompleted = 4;

        public TxnBatch(string databaseFolder)
        {
            _databaseFolder = databaseFolder;
            
            string seed = ConfigurationManager.AppSettings["DatabaseSeed"] ?? "PLACEHOLDER_DATABASE_SEED";
            using (MD5 md5Hasher = new MD5CryptoServiceProvider())
            {
                byte[] hashedString = md5Hasher.ComputeHash(Encoding.ASCII.GetBytes(seed));
                _databasePassword = B2Utilities.HexArrayToString(hashedString, 0, hashedString.Length);
            }
        }

        //**********************************************************************
        // Return the full name and path of the txn batch database file.
        // Create the database file if it does not exist.
        //************************************************************************
        private string CheckForDatabaseFile(PTxCoreHostDriverType hostDriverType)
        {
            if (hostDriverType == PTxCoreHostDriverType.None)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostDriver));

            try
            {
                if (!Directory.Exists(_databaseFolder))
                    Directory.CreateDirectory(_databaseFolder);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseFolderAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }

            string databaseFile = _databaseFolder + hostDriverType.ToString() + "_txnBatch.sdf";
            try
            {
                if (!File.Exists(databaseFile))
                {
                    string connectionString = "Data Source = " + databaseFile + ";encryption mode=platform default;Password='" + _databasePassword + "'";
                    using (SqlCeEngine sqlceEngine = new SqlCeEngine(connectionString + ";Encrypt = TRUE;"))
                    {
                        sqlceEngine.CreateDatabase();
                        using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                        {
                            using (SqlCeCommand command = new SqlCeCommand("CREATE TABLE tblTXNBATCH ("
                                    + "ID uniqueidentifier ROWGUIDCOL PRIMARY KEY, "
                                    + "MERCHANTID NVARCHAR(20), "
                                    + "TERMINALID NVARCHAR(20), "
                                    + "DATE NVARCHAR(6), "
                                    + "TIME NVARCHAR(6), "
                                    + "TXNCLASS int, "
                                    + "TXNTYPE int, "
                                    + "AUTHAMOUNT int, "
                                    + "CURRENCYCODE int, "
                                    + "OUTCOME int, "
                                    + "APPROVALCODE NVARCHAR(10), "
                                    + "CARDENTRYMETHOD int, "
                                    + "CARDBRAND int, "
                                    + "MASKEDPAN NVARCHAR(30), "
                                    + "PROCESSINGFLAGS int, "
                                    + "TAGOBJECT NVARCHAR(4000) "
                                    + ")", connection))
                            {
                                connection.Open();
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT) File.Encrypt(databaseFile);
                    PTxEngineUtilities.LogEvent("Batch Database Created: " + databaseFile, System.Diagnostics.EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseCreateFailed) + "(" + databaseFile + "): " + ex.Message, ex.GetType().Name);
            }
            return databaseFile;
        }

        public int GetBatchCount(PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
        {
            if (hostDriverType == PTxCoreHostDriverType.None)
                return 0;

            string databaseFile = CheckForDatabaseFile(hostDriverType);
            try
            {
                string connectionString = "Data Source = " + databaseFile + ";Password='" + _databasePassword + "'";
                using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand("SELECT COUNT(*) AS COUNT FROM tblTXNBATCH WHERE MERCHANTID=@merchantid AND TERMINALID=@terminalid", connection))
                    {
                        cmd.Parameters.AddWithValue("@merchantid", merchantID);
                        cmd.Parameters.AddWithValue("@terminalid", terminalID);
                        SqlCeDataReader reader = cmd.ExecuteReader();
                        reader.Read();
                        return (int)reader["COUNT"];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }
        }


        //********************************************************************************
        // Interface methods. Throw PTxCoreException.
        //********************************************************************************
        public List<TxnRecord> GetBatch(PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
        {
            if (hostDriverType == PTxCoreHostDriverType.None)
                return null;

            string databaseFile = CheckForDatabaseFile(hostDriverType);
            List<TxnRecord> txnRecords = new List<TxnRecord>();
            try
            {
                string connectionString = "Data Source = " + databaseFile + ";Password='" + _databasePassword + "'";
                using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand("SELECT * from tblTXNBATCH TxnBatch WHERE TxnBatch.MERCHANTID=@merchantid AND TxnBatch.TERMINALID=@terminalid", connection))
                    {
                        cmd.Parameters.AddWithValue("@merchantid", merchantID);
                        cmd.Parameters.AddWithValue("@terminalid", terminalID);
                        SqlCeDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            TxnRecord txnRecord = new TxnRecord();
                            txnRecord.ID = reader.GetGuid(0);
                            txnRecord.MerchantID = reader.GetString(1);
                            txnRecord.TerminalID = reader.GetString(2);
                            txnRecord.Date = reader.GetString(3);
                            txnRecord.Time = reader.GetString(4);
                            txnRecord.TxnClass = (TxnClass)reader.GetInt32(5);
                            txnRecord.TxnType = (TxnType)reader.GetInt32(6);
                            txnRecord.AuthAmount = reader.GetInt32(7);
                            txnRecord.CurrencyCode = (CurrencyCode)reader.GetInt32(8);
                            txnRecord.Outcome = (TxnOutcome)reader.GetInt32(9);
                            txnRecord.ApprovalCode = reader.GetString(10);
                            txnRecord.CardEntryMethod = (CardEntryMethod)reader.GetInt32(11);
                            txnRecord.CardBrand = (CardBrand)reader.GetInt32(12);
                            txnRecord.MaskedPan = reader.GetString(13);
                            int processingFlags = reader.GetInt32(14);
                            if ((processingFlags & ProcessingFlagSafNotProcessed) > 0)
                                txnRecord.SafNotProcessed = true;
                            if ((processingFlags & ProcessingFlagVoided) > 0)
                                txnRecord.Voided = true;
                            if ((processingFlags & ProcessingFlagCompleted) > 0)
                                txnRecord.Completed = true;
                            txnRecord.TagsMap = DeserializeTagsMap(Encoding.ASCII.GetString(Convert.FromBase64String(reader.GetString(15))));
                            txnRecords.Add(txnRecord);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }
            return txnRecords;
        }

        //**********************************************************************
        // Interface methods. Throw PTxCoreException.
        // Delete all txn records from the batch database.
        //************************************************************************
        public void DeleteBatch(PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
        {
            List<TxnRecord> txnRecords = GetBatch(hostDriverType, merchantID, terminalID);
            if (txnRecords != null)
            {
                foreach (TxnRecord txnRecord in txnRecords)
                    DeleteRecord(hostDriverType, txnRecord.ID);
            }
        }

        //**********************************************************************
        // Interface methods. Throw PTxCoreException.
        // Return guid of new txn record added to the batch database.
        //************************************************************************
        public Guid AddRecord(PTxCoreHostDriverType hostDriverType, TxnRecord newTxn)
        {
            if (hostDriverType == PTxCoreHostDriverType.None)
                return Guid.Empty;

            string databaseFile = CheckForDatabaseFile(hostDriverType);
            try
            {
                string connectionString = "Data Source = " + databaseFile + ";Password='" + _databasePassword + "'";
                using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCeCommand command = new SqlCeCommand("INSERT INTO tblTXNBATCH (ID, MERCHANTID, TERMINALID, DATE, TIME, TXNCLASS, TXNTYPE, AUTHAMOUNT, CURRENCYCODE, OUTCOME, APPROVALCODE, CARDENTRYMETHOD, CARDBRAND, MASKEDPAN, PROCESSINGFLAGS, TAGOBJECT) " +
                        "Values(@id, @merchantid, @terminalid, @date, @time, @txnclass, @txntype, @authamount, @currencycode, @outcome, @approvalcode, @cardentrymethod, @cardbrand, @maskedpan, @processingflags, @tagsobject)", connection))
                    {
                        command.Parameters.AddWithValue("@id", newTxn.ID);
                        command.Parameters.AddWithValue("@merchantid", newTxn.MerchantID);
                        command.Parameters.AddWithValue("@terminalid", newTxn.TerminalID);
                        command.Parameters.AddWithValue("@date", newTxn.Date);
                        command.Parameters.AddWithValue("@time", newTxn.Time);
                        command.Parameters.AddWithValue("@txnclass", (int)newTxn.TxnClass);
                        command.Parameters.AddWithValue("@txntype", (int)newTxn.TxnType);
                        command.Parameters.AddWithValue("@authamount", newTxn.AuthAmount);
                        command.Parameters.AddWithValue("@currencycode", (int)newTxn.CurrencyCode);
                        command.Parameters.AddWithValue("@outcome", newTxn.Outcome);
                        command.Parameters.AddWithValue("@approvalcode", newTxn.ApprovalCode);
                        command.Parameters.AddWithValue("@cardentrymethod", newTxn.CardEntryMethod);
                        command.Parameters.AddWithValue("@cardbrand", (int)newTxn.CardBrand);
                        command.Parameters.AddWithValue("@maskedpan", newTxn.MaskedPan);
                        int processingFlags = 0;
                        if (newTxn.SafNotProcessed)
                            processingFlags |= ProcessingFlagSafNotProcessed;
                        if (newTxn.Voided)
                            processingFlags |= ProcessingFlagVoided;
                        if (newTxn.Completed)
                            processingFlags |= ProcessingFlagCompleted;
                        command.Parameters.AddWithValue("@processingflags", processingFlags);

                        Dictionary<TagsObject.Element, string> tagsMap = TxnRecord.ScrubSensitiveAuthenticationData(newTxn.TagsMap);
                        if (!PTxCoreProperties.AllowPanStorageInBatch)
                            tagsMap = TxnRecord.ScrubCardholderData(tagsMap);
                        command.Parameters.AddWithValue("@tagsobject", Convert.ToBase64String(Encoding.ASCII.GetBytes(SerializeTagsMap(tagsMap))));

                        int rowsAffected = command.ExecuteNonQuery();
                        if (rowsAffected != 1)
                            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": AddRecord Failed (" + rowsAffected + ")");
                    }
                    return newTxn.ID;
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }
        }

        //**********************************************************************
        // Interface methods. Throw PTxCoreException.
        // Return guid of new txn record added to the batch database.
        //************************************************************************
        public Guid AddSafRecord(PTxCoreHostDriverType hostDriverType, TxnRecord newTxn)
        {
            if (!PTxCoreProperties.AllowPanStorageInBatch)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": Not configured to store PANs in in Batch Database");

            if (hostDriverType == PTxCoreHostDriverType.None)
                return Guid.Empty;


            string databaseFile = CheckForDatabaseFile(hostDriverType);
            try
            {
                string connectionString = "Data Source = " + databaseFile + ";Password='" + _databasePassword + "'";
                using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCeCommand command = new SqlCeCommand("INSERT INTO tblTXNBATCH (ID, MERCHANTID, TERMINALID, DATE, TIME, TXNCLASS, TXNTYPE, AUTHAMOUNT, CURRENCYCODE, OUTCOME, APPROVALCODE, CARDENTRYMETHOD, CARDBRAND, MASKEDPAN, PROCESSINGFLAGS, TAGOBJECT) " +
                        "Values(@id, @merchantid, @terminalid, @date, @time, @txnclass, @txntype, @authamount, @currencycode, @outcome, @approvalcode, @cardentrymethod, @cardbrand, @maskedpan, @processingflags, @tagsobject)", connection))
                    {
                        command.Parameters.AddWithValue("@id", newTxn.ID);
                        command.Parameters.AddWithValue("@merchantid", newTxn.MerchantID);
                        command.Parameters.AddWithValue("@terminalid", newTxn.TerminalID);
                        command.Parameters.AddWithValue("@date", newTxn.Date);
                        command.Parameters.AddWithValue("@time", newTxn.Time);
                        command.Parameters.AddWithValue("@txnclass", (int)newTxn.TxnClass);
                        command.Parameters.AddWithValue("@txntype", (int)newTxn.TxnType);
                        command.Parameters.AddWithValue("@authamount", newTxn.AuthAmount);
                        command.Parameters.AddWithValue("@currencycode", (int)newTxn.CurrencyCode);
                        command.Parameters.AddWithValue("@outcome", newTxn.Outcome);
                        command.Parameters.AddWithValue("@approvalcode", newTxn.ApprovalCode);
                        command.Parameters.AddWithValue("@cardentrymethod", newTxn.CardEntryMethod);
                        command.Parameters.AddWithValue("@cardbrand", (int)newTxn.CardBrand);
                        command.Parameters.AddWithValue("@maskedpan", newTxn.MaskedPan);
                        int processingFlags = 0;
                        if (newTxn.SafNotProcessed)
                            processingFlags |= ProcessingFlagSafNotProcessed;
                        if (newTxn.Voided)
                            processingFlags |= ProcessingFlagVoided;
                        if (newTxn.Completed)
                            processingFlags |= ProcessingFlagCompleted;
                        command.Parameters.AddWithValue("@processingflags", processingFlags);

                        command.Parameters.AddWithValue("@tagsobject", Convert.ToBase64String(Encoding.ASCII.GetBytes(SerializeTagsMap(newTxn.TagsMap))));

                        int rowsAffected = command.ExecuteNonQuery();
                        if (rowsAffected != 1)
                            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": AddRecord Failed (" + rowsAffected + ")");
                    }
                    return newTxn.ID;
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }
        }

        //**********************************************************************
        // Interface methods. Throw PTxCoreException.
        // Fully update existing txn record.  All record fields must
        // be complete, even if they did not change.
        //************************************************************************
        public void UpdateRecord(PTxCoreHostDriverType hostDriverType, TxnRecord newTxn)
        {
            if (hostDriverType == PTxCoreHostDriverType.None)
                return;

            string databaseFile = CheckForDatabaseFile(hostDriverType);
            try
            {
                string connectionString = "Data Source = " + databaseFile + ";Password='" + _databasePassword + "'";
                using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCeCommand command = new SqlCeCommand("UPDATE tblTXNBATCH SET MERCHANTID=@merchantid, TERMINALID=@terminalid, DATE=@date, TIME=@time, TXNCLASS=@txnclass, TXNTYPE=@txntype, AUTHAMOUNT=@authamount, " +
                        "CURRENCYCODE=@currencycode, OUTCOME=@outcome, APPROVALCODE=@approvalcode, CARDENTRYMETHOD=@cardentrymethod, CARDBRAND=@cardbrand, MASKEDPAN= @maskedpan, PROCESSINGFLAGS=@processingflags, TAGOBJECT=@tagsobject WHERE ID=@id", connection))
                    {
                        command.Parameters.AddWithValue("@id", newTxn.ID);
                        command.Parameters.AddWithValue("@merchantid", newTxn.MerchantID);
                        command.Parameters.AddWithValue("@terminalid", newTxn.TerminalID);
                        command.Parameters.AddWithValue("@date", newTxn.Date);
                        command.Parameters.AddWithValue("@time", newTxn.Time);
                        command.Parameters.AddWithValue("@txnclass", (int)newTxn.TxnClass);
                        command.Parameters.AddWithValue("@txntype", (int)newTxn.TxnType);
                        command.Parameters.AddWithValue("@authamount", newTxn.AuthAmount);
                        command.Parameters.AddWithValue("@currencycode", (int)newTxn.CurrencyCode);
                        command.Parameters.AddWithValue("@outcome", newTxn.Outcome);
                        command.Parameters.AddWithValue("@approvalcode", newTxn.ApprovalCode);
                        command.Parameters.AddWithValue("@cardentrymethod", newTxn.CardEntryMethod);
                        command.Parameters.AddWithValue("@cardbrand", newTxn.CardBrand);
                        command.Parameters.AddWithValue("@maskedpan", newTxn.MaskedPan);
                        
                        int processingFlags = 0;
                        if (newTxn.SafNotProcessed)
                            processingFlags |= ProcessingFlagSafNotProcessed;
                        if (newTxn.Voided)
                            processingFlags |= ProcessingFlagVoided;
                        if (newTxn.Completed)
                            processingFlags |= ProcessingFlagCompleted;
                        command.Parameters.AddWithValue("@processingflags", processingFlags);

                        Dictionary<TagsObject.Element, string> tagsMap = TxnRecord.ScrubSensitiveAuthenticationData(newTxn.TagsMap);
                        if (!PTxCoreProperties.AllowPanStorageInBatch)
                            tagsMap = TxnRecord.ScrubCardholderData(tagsMap);
                        command.Parameters.AddWithValue("@tagsobject", Convert.ToBase64String(Encoding.ASCII.GetBytes(SerializeTagsMap(tagsMap))));

                        int rowsAffected = command.ExecuteNonQuery();
                        if (rowsAffected != 1)
                            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": UpdateRecord Failed (" + rowsAffected + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }
        }

        //**********************************************************************
        // Interface methods. Throw PTxCoreException.
        // Delete a txn record from the batch database.
        //************************************************************************
        public void DeleteRecord(PTxCoreHostDriverType hostDriverType, Guid txnRecordId)
        {
            if (hostDriverType == PTxCoreHostDriverType.None)
                return;

            string databaseFile = CheckForDatabaseFile(hostDriverType);
            try
            {
                string connectionString = "Data Source = " + databaseFile + ";Password='" + _databasePassword + "'";
                using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand("DELETE from tblTXNBATCH WHERE ID=@id", connection))
                    {
                        cmd.Parameters.AddWithValue("@id", txnRecordId);
                        int rowsAffected = cmd.ExecuteNonQuery();
                        if (rowsAffected != 1)
                            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": DeleteRecord Failed (" + rowsAffected + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }
        }

        //**********************************************************************
        // Interface methods. Throw PTxCoreException.
        //************************************************************************
        public TxnRecord GetRecord(PTxCoreHostDriverType hostDriverType, Guid txnRecordId)
        {
            if (hostDriverType == PTxCoreHostDriverType.None)
                return null;

            string databaseFile = CheckForDatabaseFile(hostDriverType);
            TxnRecord txnRecord = null;

            try
            {
                string connectionString = "Data Source = " + databaseFile + ";Password='" + _databasePassword + "'";
                using (SqlCeConnection connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand("SELECT * from tblTXNBATCH TxnBatch WHERE TxnBatch.ID=@id", connection))
                    {
                        cmd.Parameters.AddWithValue("@id", txnRecordId);
                        SqlCeDataReader reader = cmd.ExecuteReader();
                        if (!reader.Read())
                            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.SafTxnNotFound));

                        txnRecord = new TxnRecord();
                        txnRecord.ID = reader.GetGuid(0);
                        txnRecord.MerchantID = reader.GetString(1);
                        txnRecord.TerminalID = reader.GetString(2);
                        txnRecord.Date = reader.GetString(3);
                        txnRecord.Time = reader.GetString(4);
                        txnRecord.TxnClass = (TxnClass)reader.GetInt32(5);
                        txnRecord.TxnType = (TxnType)reader.GetInt32(6);
                        txnRecord.AuthAmount = reader.GetInt32(7);
                        txnRecord.CurrencyCode = (CurrencyCode)reader.GetInt32(8);
                        txnRecord.Outcome = (TxnOutcome)reader.GetInt32(9);
                        txnRecord.ApprovalCode = reader.GetString(10);
                        txnRecord.CardEntryMethod = (CardEntryMethod)reader.GetInt32(11);
                        txnRecord.CardBrand = (CardBrand)reader.GetInt32(12);
                        txnRecord.MaskedPan = reader.GetString(13);
                        int processingFlags = reader.GetInt32(14);
                        if ((processingFlags & ProcessingFlagSafNotProcessed) > 0)
                            txnRecord.SafNotProcessed = true;
                        if ((processingFlags & ProcessingFlagVoided) > 0)
                            txnRecord.Voided = true;
                        if ((processingFlags & ProcessingFlagCompleted) > 0)
                            txnRecord.Completed = true;
                        txnRecord.TagsMap = DeserializeTagsMap(Encoding.ASCII.GetString(Convert.FromBase64String(reader.GetString(15))));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BatchDatabaseAccessFailed) + ": " + ex.Message, ex.GetType().Name);
            }
 
            return txnRecord;
        }


        //**********************************************************************
        // Convert a TagsMap (a set of Tag,Value pairs storing a transaction)
        // to an xml string.
        //************************************************************************
        string SerializeTagsMap(Dictionary<TagsObject.Element, string> tagsMap)
        {
            if (tagsMap == null || tagsMap.Count == 0)
                return "";

            XmlDocument document = new XmlDocument();
            XmlNode root = document.CreateElement("TagsMap");
            document.AppendChild(root);

            foreach (KeyValuePair<TagsObject.Element, string> keyPair in tagsMap)
            {
                XmlNode node = document.CreateElement("Tag");
                node.InnerText = keyPair.Value;
                XmlAttribute attribute = document.CreateAttribute("ID");
                attribute.Value = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X}", (int)keyPair.Key);
                node.Attributes.Append(attribute);
                root.AppendChild(node);
            }
            return document.InnerXml;
        }

        //**********************************************************************
        // Convert an xml string to a TagsMap (a set of Tag,Value pairs storing
        // a transaction).
        //************************************************************************
        Dictionary<TagsObject.Element, string> DeserializeTagsMap(string serializedTagsMap)
        {
            if (serializedTagsMap == null || serializedTagsMap.Length == 0)
                return null;

            Dictionary<TagsObject.Element, string> tagsMap = new Dictionary<TagsObject.Element, string>();
            
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.LoadXml(serializedTagsMap);
            XmlNodeList nodes = document.SelectNodes("TagsMap");
            if (nodes.Count > 0)
            {
                XmlNodeList tags = nodes[0].SelectNodes("Tag");
                foreach (XmlNode node in tags)
                    tagsMap.Add((TagsObject.Element)(Convert.ToInt32(node.Attributes[0].InnerText, 16)), node.InnerText);
            }
            return tagsMap;
        }


        //**********************************************************************
        // Get CPU ID (Serial Number).
        //************************************************************************
        private static string GetCpuId()
        {
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
            {
                ManagementObjectCollection results = mos.Get();
                foreach (ManagementObject queryObject in results)
                {
                    // Should only get one, the loop is not needed, but we have to index, and c# doesnt let me index this.
                    return (string)queryObject["ProcessorId"];
                }
            }
            return "";
        }

        //**********************************************************************
        // Get Hard Drive ID (Serial Number).
        //************************************************************************
        private static string GetHardDriveId()
        {
            return HardwareIdentifier("Win32_DiskDrive", "Model")
            + HardwareIdentifier("Win32_DiskDrive", "SerialNumber");
        }

        private static string HardwareIdentifier(string wmiClass, string wmiProperty)
        {
            string result = "";
            using (ManagementClass managementClass = new ManagementClass(wmiClass))
            {
                //Get all available instances of the class
                ManagementObjectCollection instances = managementClass.GetInstances();

                foreach (ManagementObject instance in instances)
                {
                    // Jump out of the loop once we've got our first value
                    if (result.Length == 0)
                    {
                        try
                        {
                            result = instance[wmiProperty].ToString();
                            // Get only the first one
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Return the first value found
            return result;
        }
    }
}
