/*
 * Texts for the operator, the PIN pad display and receipts, looked up by message ID. Each ID maps
 * to a two-string array holding the English text in position 0 and the French text in position 1.
 * Operator texts follow the process-wide PTxCoreProperties.SystemLanguage, while PIN pad and
 * receipt texts take the language as an argument and map it to a position through IndexOf. Every
 * member of the three ID enums has an entry in its table, so a lookup of a declared member finds a
 * text.
 */
namespace TELNOVO.PaymentTransactionEngine
{
    using System.Collections.Generic;

    /// <summary>
    /// Texts shown to the operator, on the PIN pad and on receipts, in English and French.
    /// </summary>
    public static class Message
    {
        /// <summary>
        /// Texts are keyed by these members, not by their order or numeric values. A new member
        /// needs a matching entry in OperatorTexts, or GetOperatorText throws KeyNotFoundException
        /// for it.
        /// </summary>
        public enum OperatorMessageID
        {
            AuthSource, Authorisation, AuthorisationCode, BatchDatabaseAccessFailed, BatchDatabaseCreateFailed,
            BatchDatabaseFolderAccessFailed, BranchTerminalRequired, CardDataMismatch, CardNotAcceptedTxDeclined,
            CommsAgentError, CommsAgentException, ConfigurationMode, Connecting, CreateDirectoryError, EmptyTxnBatch,
            ErrorMessage, ExpiryDateInvalid, HostNotSet, HostReversalError, Initializing, InsertCard, InvalidCardEntry,
            InvalidFileName, InvalidHostDriver, InvalidNullData, InvalidTxnConfig, InvalidTxnGuid, KeyExchange,
            NoCardEntryMethod, NonSupportedAid, NullInterface, OpenStatsFileError, PTXERR_CallbackEventIsNull,
            PTXERR_EngineCallbackEventHandlerRaiseEvent, PTXERR_EventLogHandlerRaiseEvent, PTXERR_EventLogHandlerWriteToFile,
            PTXERR_HostDriverCallbackHandlerRaiseEvent, PTXERR_InvalidCardData, PTXERR_PTxEventHandlerCreateFile,
            PTXERR_PTxEventHandlerCreateFolder, PTXERR_PosDisplayEventHandlerRaiseEvent, PTXERR_PrinterHandlerCreateFile,
            PTXERR_PrinterHandlerCreateFolder, PTXERR_PrinterHandlerRaiseEvent, PTXERR_PrinterHandlerWriteToFile,
            PTXERR_TraceHandlerCreateFile, PTXERR_TraceHandlerCreateFolder, PTXERR_TraceHandlerRaiseEvent,
            PTXERR_TraceHandlerWriteToFile, PTXERR_UnknownIPINPad, PanNo, ParameterDownload, PinPadApiNotSupport,
            PinPadNotSet, PinTransactionNotSupported, Processing, ReversalError, SafTxnNotFound, SettlementRequest,
            TransactionNotAllowed, TxAlreadyCancelled, TxDeclined, TxNotAllowedToVoid, TxNotPreAuth, TxUnsuccessful,
            UNABLE_TO_OPEN_PINPAD_DRIVER, UnsupportedTransaction,
        }

        /// <summary>
        /// PIN pad texts are kept in capitals in both languages.
        /// </summary>
        public enum PINPadMessageID { Approved, Connecting, Declined, TryAgain, TxDeclined, UnsuccessfulTx, UseDebitCard, Welcome }

        /// <summary>
        /// The only receipt text is the statistics heading.
        /// </summary>
        public enum ReceiptMessageID { Statistics }

        /// <summary>
        /// The CommsAgentException texts end with a colon and a space, so they read as a prefix for
        /// text placed after them.
        /// </summary>
        private static readonly Dictionary<OperatorMessageID, string[]> OperatorTexts = new Dictionary<OperatorMessageID, string[]>
        {
            { OperatorMessageID.AuthSource, new[] { "Source transaction not found", "Transaction d'origine introuvable" } },
            { OperatorMessageID.Authorisation, new[] { "Authorisation", "Autorisation" } },
            { OperatorMessageID.AuthorisationCode, new[] { "Authorisation Code", "Code d'autorisation" } },
            { OperatorMessageID.BatchDatabaseAccessFailed, new[] { "Batch database access failed", "Echec d'acces a la base du lot" } },
            { OperatorMessageID.BatchDatabaseCreateFailed, new[] { "Batch database creation failed", "Echec de creation de la base du lot" } },
            { OperatorMessageID.BatchDatabaseFolderAccessFailed, new[] { "Batch database folder access failed", "Echec d'acces au dossier de la base du lot" } },
            { OperatorMessageID.BranchTerminalRequired, new[] { "Branch terminal required", "Terminal de succursale requis" } },
            { OperatorMessageID.CardDataMismatch, new[] { "Card data mismatch", "Donnees de carte differentes" } },
            { OperatorMessageID.CardNotAcceptedTxDeclined, new[] { "Card not accepted, transaction declined", "Carte non acceptee, transaction refusee" } },
            { OperatorMessageID.CommsAgentError, new[] { "Comms agent error", "Erreur de l'agent de communication" } },
            { OperatorMessageID.CommsAgentException, new[] { "Comms agent exception: ", "Exception de l'agent de communication : " } },
            { OperatorMessageID.ConfigurationMode, new[] { "Configuration mode", "Mode configuration" } },
            { OperatorMessageID.Connecting, new[] { "Connecting...", "Connexion..." } },
            { OperatorMessageID.CreateDirectoryError, new[] { "Unable to create directory", "Impossible de creer le dossier" } },
            { OperatorMessageID.EmptyTxnBatch, new[] { "Transaction batch is empty", "Le lot de transactions est vide" } },
            { OperatorMessageID.ErrorMessage, new[] { "Error", "Erreur" } },
            { OperatorMessageID.ExpiryDateInvalid, new[] { "Expiry date invalid", "Date d'expiration invalide" } },
            { OperatorMessageID.HostNotSet, new[] { "Host not set", "Hote non defini" } },
            { OperatorMessageID.HostReversalError, new[] { "Host reversal error", "Erreur d'annulation de l'hote" } },
            { OperatorMessageID.Initializing, new[] { "Initializing...", "Initialisation..." } },
            { OperatorMessageID.InsertCard, new[] { "Insert, swipe or tap card", "Inserez, glissez ou approchez la carte" } },
            { OperatorMessageID.InvalidCardEntry, new[] { "Invalid card entry", "Saisie de carte invalide" } },
            { OperatorMessageID.InvalidFileName, new[] { "Invalid file name", "Nom de fichier invalide" } },
            { OperatorMessageID.InvalidHostDriver, new[] { "Invalid host driver", "Pilote d'hote invalide" } },
            { OperatorMessageID.InvalidNullData, new[] { "Invalid or missing data", "Donnees invalides ou manquantes" } },
            { OperatorMessageID.InvalidTxnConfig, new[] { "Invalid transaction configuration", "Configuration de transaction invalide" } },
            { OperatorMessageID.InvalidTxnGuid, new[] { "Invalid transaction record ID", "Identifiant de transaction invalide" } },
            { OperatorMessageID.KeyExchange, new[] { "Key exchange", "Echange de cles" } },
            { OperatorMessageID.NoCardEntryMethod, new[] { "No card entry method", "Aucun mode de saisie de carte" } },
            { OperatorMessageID.NonSupportedAid, new[] { "Card application not supported", "Application de carte non prise en charge" } },
            { OperatorMessageID.NullInterface, new[] { "Transaction object not set", "Objet de transaction non defini" } },
            { OperatorMessageID.OpenStatsFileError, new[] { "Unable to open statistics file", "Impossible d'ouvrir le fichier de statistiques" } },
            { OperatorMessageID.PTXERR_CallbackEventIsNull, new[] { "No engine callback handler", "Aucun gestionnaire de rappel" } },
            { OperatorMessageID.PTXERR_EngineCallbackEventHandlerRaiseEvent, new[] { "Engine callback failed", "Echec du rappel du moteur" } },
            { OperatorMessageID.PTXERR_EventLogHandlerRaiseEvent, new[] { "Event log handler failed", "Echec du gestionnaire du journal" } },
            { OperatorMessageID.PTXERR_EventLogHandlerWriteToFile, new[] { "Unable to write event log", "Impossible d'ecrire le journal" } },
            { OperatorMessageID.PTXERR_HostDriverCallbackHandlerRaiseEvent, new[] { "Host driver callback failed", "Echec du rappel du pilote d'hote" } },
            { OperatorMessageID.PTXERR_InvalidCardData, new[] { "Invalid card data", "Donnees de carte invalides" } },
            { OperatorMessageID.PTXERR_PTxEventHandlerCreateFile, new[] { "Unable to create event log file", "Impossible de creer le journal" } },
            { OperatorMessageID.PTXERR_PTxEventHandlerCreateFolder, new[] { "Unable to create event log folder", "Impossible de creer le dossier du journal" } },
            { OperatorMessageID.PTXERR_PosDisplayEventHandlerRaiseEvent, new[] { "POS display handler failed", "Echec de l'affichage du PDV" } },
            { OperatorMessageID.PTXERR_PrinterHandlerCreateFile, new[] { "Unable to create printer trace file", "Impossible de creer la trace d'impression" } },
            { OperatorMessageID.PTXERR_PrinterHandlerCreateFolder, new[] { "Unable to create printer trace folder", "Impossible de creer le dossier d'impression" } },
            { OperatorMessageID.PTXERR_PrinterHandlerRaiseEvent, new[] { "Printer handler failed", "Echec du gestionnaire d'impression" } },
            { OperatorMessageID.PTXERR_PrinterHandlerWriteToFile, new[] { "Unable to write printer trace", "Impossible d'ecrire la trace d'impression" } },
            { OperatorMessageID.PTXERR_TraceHandlerCreateFile, new[] { "Unable to create trace file", "Impossible de creer la trace" } },
            { OperatorMessageID.PTXERR_TraceHandlerCreateFolder, new[] { "Unable to create trace folder", "Impossible de creer le dossier de trace" } },
            { OperatorMessageID.PTXERR_TraceHandlerRaiseEvent, new[] { "Trace handler failed", "Echec du gestionnaire de trace" } },
            { OperatorMessageID.PTXERR_TraceHandlerWriteToFile, new[] { "Unable to write trace", "Impossible d'ecrire la trace" } },
            { OperatorMessageID.PTXERR_UnknownIPINPad, new[] { "Unknown PIN pad driver", "Pilote de clavier NIP inconnu" } },
            { OperatorMessageID.PanNo, new[] { "Invalid card number", "Numero de carte invalide" } },
            { OperatorMessageID.ParameterDownload, new[] { "Parameter download", "Telechargement des parametres" } },
            { OperatorMessageID.PinPadApiNotSupport, new[] { "Not supported by the PIN pad", "Non pris en charge par le clavier NIP" } },
            { OperatorMessageID.PinPadNotSet, new[] { "PIN pad not set", "Clavier NIP non defini" } },
            { OperatorMessageID.PinTransactionNotSupported, new[] { "PIN transaction not supported", "Transaction NIP non prise en charge" } },
            { OperatorMessageID.Processing, new[] { "Processing...", "Traitement..." } },
            { OperatorMessageID.ReversalError, new[] { "Reversal error", "Erreur d'annulation" } },
            { OperatorMessageID.SafTxnNotFound, new[] { "Transaction not found", "Transaction introuvable" } },
            { OperatorMessageID.SettlementRequest, new[] { "Settlement", "Reglement" } },
            { OperatorMessageID.TransactionNotAllowed, new[] { "Transaction not allowed", "Transaction non permise" } },
            { OperatorMessageID.TxAlreadyCancelled, new[] { "Transaction already cancelled", "Transaction deja annulee" } },
            { OperatorMessageID.TxDeclined, new[] { "Transaction declined", "Transaction refusee" } },
            { OperatorMessageID.TxNotAllowedToVoid, new[] { "Transaction cannot be voided", "Transaction non annulable" } },
            { OperatorMessageID.TxNotPreAuth, new[] { "Not an open pre-authorisation", "Pas une pre-autorisation ouverte" } },
            { OperatorMessageID.TxUnsuccessful, new[] { "Transaction unsuccessful", "Transaction non reussie" } },
            { OperatorMessageID.UNABLE_TO_OPEN_PINPAD_DRIVER, new[] { "Unable to open PIN pad driver", "Impossible d'ouvrir le pilote du clavier NIP" } },
            { OperatorMessageID.UnsupportedTransaction, new[] { "Unsupported transaction", "Transaction non prise en charge" } },
        };

        /// <summary>
        /// Each PIN pad text keeps the same two positions: English at 0, French at 1.
        /// </summary>
        private static readonly Dictionary<PINPadMessageID, string[]> PINPadTexts = new Dictionary<PINPadMessageID, string[]>
        {
            { PINPadMessageID.Approved, new[] { "APPROVED", "APPROUVEE" } },
            { PINPadMessageID.Connecting, new[] { "CONNECTING", "CONNEXION" } },
            { PINPadMessageID.Declined, new[] { "DECLINED", "REFUSEE" } },
            { PINPadMessageID.TryAgain, new[] { "TRY AGAIN", "ESSAYEZ DE NOUVEAU" } },
            { PINPadMessageID.TxDeclined, new[] { "TRANSACTION DECLINED", "TRANSACTION REFUSEE" } },
            { PINPadMessageID.UnsuccessfulTx, new[] { "NOT COMPLETED", "NON COMPLETEE" } },
            { PINPadMessageID.UseDebitCard, new[] { "USE DEBIT CARD", "UTILISEZ UNE CARTE DE DEBIT" } },
            { PINPadMessageID.Welcome, new[] { "WELCOME", "BIENVENUE" } },
        };

        /// <summary>
        /// Same layout as the tables above, with a single entry.
        /// </summary>
        private static readonly Dictionary<ReceiptMessageID, string[]> ReceiptTexts = new Dictionary<ReceiptMessageID, string[]>
        {
            { ReceiptMessageID.Statistics, new[] { "Statistics", "Statistiques" } },
        };

        /// <summary>
        /// Operator text in the system language.
        /// </summary>
        public static string GetOperatorText(OperatorMessageID id)
        {
            // Unlike the other two lookups, this one uses the numeric value of the system language
            // directly as the position, without IndexOf, so the language's value must be 0 to get
            // the English text or 1 to get the French. Because SystemLanguage is static, the text
            // follows the language of the last transaction that set it.
            return OperatorTexts[id][(int)PTxCoreProperties.SystemLanguage];
        }

        /// <summary>
        /// The language argument chooses the text, so the pad can show a language other than the
        /// operator's.
        /// </summary>
        public static string GetPINPadText(PINPadMessageID id, PTxCore.Language language)
        {
            // IndexOf maps any language other than French to position 0, so the lookup stays
            // inside the two-entry array.
            return PINPadTexts[id][IndexOf(language)];
        }

        /// <summary>
        /// Works like GetPINPadText, but over the receipt table.
        /// </summary>
        public static string GetReceiptText(ReceiptMessageID id, PTxCore.Language language)
        {
            return ReceiptTexts[id][IndexOf(language)];
        }

        // a tag never set (-1) reads in English
        private static int IndexOf(PTxCore.Language language)
        {
            // French gives 1; English and any other value give 0.
            return language == PTxCore.Language.French ? 1 : 0;
        }
    }
}
