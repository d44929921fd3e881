using System;
using System.Collections.Generic;
using System.IO;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PTxEngine.Tests
{
    /// <summary>
    /// A point-of-sale program in a fresh working folder: it drives the engine's state loop,
    /// answers its prompts from Answers and keeps what it prints and logs.
    /// </summary>
    internal sealed class Pos : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ptx-" + Guid.NewGuid().ToString("N"));
        public readonly TELNOVO.PaymentTransactionEngine.PTxEngine Engine;
        public readonly PTxCoreConfig Config = new PTxCoreConfig();
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly List<TagsObject.Element> Asked = new List<TagsObject.Element>();
        public readonly List<string> Printed = new List<string>();
        public readonly List<string> Log = new List<string>();

        public Pos()
        {
            Engine = new TELNOVO.PaymentTransactionEngine.PTxEngine(Folder);
            Config.Host.MerchantID = "M1";
            Config.Host.TerminalID = "T1";
            Config.Merchant.Name = "Corner Store";
            Engine.Events.EngineCallbackEvent += (s, e) =>
            {
                Asked.Add(e.TagRequired);
                if (Answers.Count == 0) e.Cancel = true; else e.TagData = Answers.Dequeue();
            };
            Engine.Events.PrinterEvent += (s, e) => Printed.Add(e.Text);
            Engine.Events.EventLogEvent += (s, e) => Log.Add(e.EventText);
        }

        public string In(string relativePath)
        {
            return Path.Combine(Folder, relativePath);
        }

        public void Dispose()
        {
            Engine.Dispose();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }
}
