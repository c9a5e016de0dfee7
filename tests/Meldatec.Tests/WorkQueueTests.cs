using System;
using System.Collections.Generic;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.Credentials;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Operations;
using MeldatecUtilities;
using Xunit;

namespace Meldatec.Tests
{
    // The work queue keeps the operations the program queues, orders them by priority, runs them
    // against the service one at a time (RunOne, the worker's step; the workers stay paused here)
    // and reports each result.
    [Collection("Service settings")]
    public class WorkQueueTests : IClassFixture<DataLayerTests.CacheRoot>
    {
        sealed class Account : IDisposable
        {
            public readonly StandIn StandIn = new StandIn();
            public readonly MediaService.MediaService Service = new MediaService.MediaService();
            public readonly Cache Cache;
            public readonly List<KeyValuePair<string, OperationResult>> Ran = new List<KeyValuePair<string, OperationResult>>();

            public Account()
            {
                Service.Url = Properties.Settings.Default.MediaServiceURL;
                Session session;
                long? uid;
                bool firstLogin, migrate;
                MeldatecNode home, media;
                Assert.Equal(ReturnCode.Success, Service.Authenticate(StandIn.Email, StandIn.Password, true, null, out session, out uid, out firstLogin, out home, out media, out migrate));
                // Every stand-in numbers its accounts alike: start this one's local cache afresh.
                System.IO.File.Delete(Paths.GetDatabasePath(uid.Value));
                DataManagement.CreateUser(uid.Value);
                Cache = EngineCache.Create(new UserCredentials(uid.Value, StandIn.Email) { SessionCookie = session.session_cookie });
                Cache.SetupService(home, media);
                Cache.IsActive = true;
                Cache.WorkQueue.RanOne += (sender, e) => Ran.Add(new KeyValuePair<string, OperationResult>(e.Operation.SystemType.Name + " " + e.Operation.AlbumID, e.Result));
            }

            // An album made on the service and kept locally, as the Validator stores what it finds.
            public LocalAlbum Album(string name)
            {
                Album created;
                Album album = new Album { name = name, start_date = new DateTime(2024, 7, 1), end_date = new DateTime(2024, 7, 3), sections = new[] { new Section { name = "One" }, new Section { name = "Two" } } };
                Assert.Equal(ReturnCode.Success, Service.NewAlbum(Cache.SessionCookie, Cache.UserID, album, false, out created));
                DataCache data = Cache.DataCache;
                LocalAlbum local = data.ConvertFrom<LocalAlbum, Album>(created);
                // Local IDs come from the cache; the service IDs come from the album the service
                // returned.
                local.UniqueID = Cache.AllocateID();
                using (DataConnection dc = DataConnection.FromThreadContext(data))
                {
                    Assert.True(data.AddObject(dc, local));
                    foreach (Section section in created.sections)
                    {
                        LocalSection localSection = data.ConvertFrom<LocalSection, Section>(section);
                        localSection.UniqueID = Cache.AllocateID();
                        localSection.AlbumID = local.UniqueID;
                        Assert.True(data.AddObject(dc, localSection));
                    }
                }
                // The album is read back from the cache, so the caller gets the stored object with
                // its sections.
                return data.GetObject<LocalAlbum>(local.UniqueID, 1);
            }

            public void Enqueue(Operation operation)
            {
                using (DataConnection dc = DataConnection.FromThreadContext(Cache.DataCache))
                    Assert.True(Cache.WorkQueue.Enqueue(dc, operation));
            }

            public Album OnService(LocalAlbum album)
            {
                Album found;
                Assert.Equal(ReturnCode.Success, Service.GetAlbum(Cache.SessionCookie, Cache.UserID, album.ServiceID.Value, false, out found));
                return found;
            }

            public void Dispose()
            {
                // The queue is disposed first so it stops before the service and the server it
                // talks to.
                Cache.WorkQueue.Dispose();
                Service.Dispose();
                StandIn.Dispose();
            }
        }

        static Operation Rename(DataCache data, LocalAlbum album, string name)
        {
            // As Cache.UpdateAlbum does: the changed album is the template.
            album.Name = name;
            // Only "name" is listed, so only that field is taken from the template.
            return UpdateAlbumsImpl.Create(data, new[] { album.UniqueID }, album, new[] { "name" });
        }

        [Fact]
        public void RunsQueuedWorkByPriorityAndReportsEachResult()
        {
            using (Account account = new Account())
            {
                LocalAlbum a = account.Album("A"), b = account.Album("B");
                // The album's two sections in reverse order.
                long[] reversed = { a.Sections[1].UniqueID, a.Sections[0].UniqueID };

                // A High operation goes ahead of queued Low work it does not clash with.
                account.Enqueue(ReorderSectionsImpl.Create(account.Cache.DataCache, a.UniqueID, reversed));
                account.Enqueue(Rename(account.Cache.DataCache, b, "B2"));
                // Nothing has run yet; the workers stay paused until RunOne is called.
                Assert.Equal(2, account.Cache.WorkQueue.Count);

                // RunOne returns false once there is nothing left to run, so this drains the queue
                // on this thread.
                while (account.Cache.WorkQueue.RunOne())
                {
                }

                // The rename, queued second, runs first.
                Assert.Equal(new[]
                {
                    new KeyValuePair<string, OperationResult>("UpdateAlbumsImpl " + b.UniqueID, OperationResult.Success),
                    new KeyValuePair<string, OperationResult>("ReorderSectionsImpl " + a.UniqueID, OperationResult.Success),
                }, account.Ran);
                Assert.Equal(0, account.Cache.WorkQueue.Count);
                Assert.Equal("B2", account.OnService(b).name);
                Album onService = account.OnService(a);
                // The service keeps the new order as the sections' service IDs, reversed.
                Assert.Equal(new StringOrdinal(new[] { a.Sections[1].ServiceID.Value, a.Sections[0].ServiceID.Value }).ToString(), onService.section_order);
            }
        }

        [Fact]
        public void NormalWorkRunsInTheOrderItWasQueuedAndExitIsUnsafeWhileWritesWait()
        {
            using (Account account = new Account())
            {
                LocalAlbum a = account.Album("A");
                LocalSection section = a.Sections[0];
                // An empty queue is safe to exit.
                Assert.True(account.Cache.WorkQueue.IsSafeToExit);

                // As Cache.UpdateSection does, twice in a row: the later name must win.
                section.Name = "X";
                account.Enqueue(UpdateSectionsImpl.Create(account.Cache.DataCache, a.UniqueID, new[] { section.UniqueID }, section, new[] { "name" }));
                // One write waiting is enough to make exit unsafe.
                Assert.False(account.Cache.WorkQueue.IsSafeToExit);
                section.Name = "Y";
                account.Enqueue(UpdateSectionsImpl.Create(account.Cache.DataCache, a.UniqueID, new[] { section.UniqueID }, section, new[] { "name" }));

                while (account.Cache.WorkQueue.RunOne())
                {
                }

                // "Y" shows only if the second update ran after the first.
                Assert.Equal("Y", account.OnService(a).sections[0].name);
            }
        }

        [Fact]
        public void ASectionWaitingToBeAddedIsAPendingSectionAdd()
        {
            using (Account account = new Account())
            {
                LocalAlbum a = account.Album("A");
                LocalSection section = Factory.Create<LocalSection>();
                section.UniqueID = account.Cache.AllocateID();
                section.Name = "Three";

                // As Cache.AddSection's background task queues it; the Validator keeps the section while this holds.
                account.Enqueue(AddSectionImpl.Create(account.Cache.DataCache, a.UniqueID, section));

                // Checked before anything runs; the queue is never run in this test.
                Assert.True(account.Cache.WorkQueue.HasPendingChange<LocalSection>(section.UniqueID, ChangeType.Add));
            }
        }
    }
}
