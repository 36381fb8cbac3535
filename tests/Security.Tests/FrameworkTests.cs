using System;
using System.Collections.Generic;
using System.Threading;
using BasicCard.Framework;
using BasicCard.ProcessorCards;
using BasicCard.Terminals;
using Stubs;
using Xunit;

namespace Security.Tests
{
    [Collection("card")]
    public class FrameworkTests
    {
        [Fact]
        public void ObserverReportsInsertRemoveAndRequestsFindTheCard()
        {
            ICardReader reader = PcscReaderTests.StandInReader();
            VirtualReaderSimulator simulator = new VirtualReaderSimulator(202, 35990);
            CardReaderManager.LoadCardReaderFactory("BasicCard.Terminals.VirtRdr.VirtualReaderFactory");
            ICardReader virtualReader = CardReaderManager.GetReader("DebugPN:COM202");
            CardReaderObserver observer = CardReaderObserver.Instance;
            List<string> events = new List<string>();
            observer.AddCardEventHandler((sender, e) => { lock (events) events.Add(e.EventName + " " + ((ICardReader)sender).Name); });
            observer.ObservableReaders = new[] { reader, virtualReader };
            CardReaderEventProvider provider = new CardReaderEventProvider(null, null, new[] { virtualReader }, false, observer);
            provider.CardEvent += (sender, e) => { lock (events) events.Add("provider " + e.CardEvent.EventName + " " + e.CardReader.Name); };
            // A provider made with the plain constructor starts the observer (which can start only
            // once in a process) and hands on a service for the card.
            CardReaderEventProvider services = new CardReaderEventProvider(null);
            services.ServiceEvent += (sender, e) => { lock (events) events.Add(e.EventType + " " + ((EchoService)e.CardService).ApplicationID(0)); };
            services.RequestService(typeof(EchoService), true, null);
            try
            {
                Wait(events, "ServiceAvailable STANDIN");
                Wait(events, "INSERT " + virtualReader.Name);
                simulator.Dispose();                                      // the card leaves the virtual reader
                Wait(events, "REMOVE " + virtualReader.Name);
                Wait(events, "provider REMOVE " + virtualReader.Name);
                lock (events) Assert.DoesNotContain("provider INSERT " + reader.Name, events);   // not monitored

                using (ICardConnection conn = observer.WaitForCard(new AtrHistoryCardSelector("BasicCard!"), TimeSpan.FromSeconds(10), false))
                {
                    Assert.NotNull(conn);
                    Assert.Same(reader, conn.CardReader);
                }
                // events reach the handler from the observer's thread, maybe after the request
                Wait(events, "INSERT " + reader.Name);

                Assert.Null(observer.WaitForCard(new AtrHistoryCardSelector("NoSuchCard"), TimeSpan.FromSeconds(1), true));

                CardRequestForEvents request = new CardRequestForEvents(new ProcessorCardSelector());
                ManualResetEvent available = new ManualResetEvent(false);
                request.Shared = true;
                request.CardAvailableEvent += (s, e) => { request.Cancel(); e.Connection.Dispose(); available.Set(); };
                observer.RequestCard(request);
                Assert.True(available.WaitOne(10000));
                observer.Suspend();                                       // Stop ends a suspended observer too
            }
            finally
            {
                provider.Dispose();
                services.Dispose();
                observer.Stop();
                simulator.Dispose();
            }
        }

        static void Wait(List<string> events, string expected)
        {
            for (int i = 0; i < 100 && !events.Contains(expected); i++) Thread.Sleep(100);
            lock (events) Assert.Contains(expected, events);
        }
    }
}
