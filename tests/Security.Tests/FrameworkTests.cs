using System;
using System.Collections.Generic;
using System.Threading;
using BasicCard.Framework;
using BasicCard.ProcessorCards;
using BasicCard.Terminals;
using Xunit;

namespace Security.Tests
{
    [Collection("card")]
    public class FrameworkTests
    {
        [Fact]
        public void ObserverReportsInsertAndRequestsFindTheCard()
        {
            ICardReader reader = PcscReaderTests.StandInReader();
            CardReaderObserver observer = CardReaderObserver.Instance;
            List<string> events = new List<string>();
            observer.AddCardEventHandler((sender, e) => { lock (events) events.Add(e.EventName + " " + ((ICardReader)sender).Name); });
            observer.ObservableReaders = new[] { reader };
            observer.Start(false);
            try
            {
                using (ICardConnection conn = observer.WaitForCard(new AtrHistoryCardSelector("BasicCard!"), TimeSpan.FromSeconds(10), false))
                {
                    Assert.NotNull(conn);
                    Assert.Same(reader, conn.CardReader);
                }
                // events reach the handler from the observer's thread, maybe after the request
                for (int i = 0; i < 50 && !events.Contains("INSERT " + reader.Name); i++) Thread.Sleep(100);
                lock (events) Assert.Contains("INSERT " + reader.Name, events);

                Assert.Null(observer.WaitForCard(new AtrHistoryCardSelector("NoSuchCard"), TimeSpan.FromSeconds(1), true));

                CardRequestForEvents request = new CardRequestForEvents(new ProcessorCardSelector());
                ManualResetEvent available = new ManualResetEvent(false);
                request.Shared = true;
                request.CardAvailableEvent += (s, e) => { request.Cancel(); e.Connection.Dispose(); available.Set(); };
                observer.RequestCard(request);
                Assert.True(available.WaitOne(10000));
            }
            finally
            {
                observer.Stop();
            }
        }
    }
}
