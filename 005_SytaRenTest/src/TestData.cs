/*
 * Holds one shared, lazily built store of sample transfer-model objects for tests, grouped by the
 * type each was registered under. The first read through TryGet or GetAll on an empty store runs
 * GenerateData, which fills the store with linked objects: a book, a district with its
 * institutions, external groups and users, users, settings, a reading group, a session with its
 * layout, and user stats computed from the stored sessions. The Get and GetWhere lookups all go
 * through GetAll. Each returns the stored instances themselves, so objects created in GenerateData
 * share references with one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Books;
using SytaRen.Extensions;
using SytaRen.TransferModel;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.External;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using UnityEngine;

namespace SytaRen.Test
{
    public static class TestData
    {
        /// <summary>
        /// Key is the type given to Set, not the runtime type, so a DrasatorThinBook stored as Book
        /// is found only under Book.
        /// </summary>
        private static Dictionary<Type, List<object>> data = new Dictionary<Type, List<object>>();
        
        /// <summary>
        /// Appends rather than replaces, so one type can hold several values. The order of Set
        /// calls is the order GetAll returns them in, and so it decides which value Get&lt;T&gt;()
        /// and TryGet pick.
        /// </summary>
        private static void Set<T>(T t)
        {
            SecureType<T>();
            data[typeof(T)].Add(t);
        }

        private static void SecureType<T>()
        {
            SecureType(typeof(T));
        }

        /// <summary>
        /// Creates the empty list for a type on first use. Because GetAll calls this, asking for a
        /// type that was never stored gives an empty list instead of a KeyNotFoundException.
        /// </summary>
        private static void SecureType(Type key)
        {
            if (!data.ContainsKey(key))
            {
                data[key] = new List<object>();
            }
        }

        /// <summary>
        /// Matches the exact Type key only and yields the first value stored under it. Unlike
        /// GetAll, this never adds a key for a type it does not find.
        /// </summary>
        public static bool TryGet(Type t, out object value)
        {
            // Generation runs whenever the store is empty. GenerateData starts with a Set, so the
            // Get calls nested inside it see a non-empty store and do not start generation again.
            if (data == null || data.Count == 0)
            {
                GenerateData();
            }

            if (data.TryGetValue(t, out var values))
            {
                value = values.First();
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Falls back to whatever the GetDefault extension gives for t when no value is stored
        /// under that exact type.
        /// </summary>
        public static object GetWithDefault(Type t)
        {
            if (TryGet(t, out var o))
            {
                return o;
            }

            return t.GetDefault();
        }

        public static List<T> GetAll<T>() where T : class
        {
            if (data == null || data.Count == 0)
            {
                GenerateData();
            }

            // Must run after generation so that the store already holds the generated lists when
            // the new key is added.
            SecureType<T>();
            return data[typeof(T)].Cast<T>().ToList();
        }

        /// <summary>
        /// Wraps the Predicate in a lambda because Where expects a Func.
        /// </summary>
        public static List<T> GetWhere<T>(Predicate<T> predicate) where T : class
        {
            return GetAll<T>().Where(t => predicate(t)).ToList();
        }

        public static T Get<T>() where T : class
        {
            // Returns the first instance by Set order. Enumerable.First throws
            // InvalidOperationException if nothing is stored under T.
            return GetAll<T>().First();
        }

        public static T GetFirst<T>(Predicate<T> predicate) where T : class
        {
            // Throws InvalidOperationException when no stored item matches, rather than returning
            // null.
            return GetAll<T>().First(i => predicate.Invoke(i));
        }

        /// <summary>
        /// For example, Get&lt;Institution&gt;(2) widens the int to long and returns the
        /// institution named "Two".
        /// </summary>
        public static T Get<T>(long id) where T : class, IIdentity
        {
            return GetFirst<T>(i => i.Id == id);
        }

        /// <summary>
        /// Every Get in this method reads an item Set earlier in the same method. Moving a Set
        /// below its first Get makes that Get throw, and placing a Get before the first Set would
        /// make generation start itself again without end.
        /// </summary>
        private static void GenerateData()
        {
            Set(new BookInfo
            {
                Id = 1,
                IsDeleted = false,
                FileVersion = 0,
                IsAccessible = true,
                Metadata = new ZipBookMeta
                {
                    Title = "Sherlock Holmes",
                    Description = "It is elementary",
                    Creator = "Jane Doe",
                    Identifier = "Beepboop123",
                    Language = "en",
                    Lettal = 15f,
                    Lix = 23f,
                    Publisher = "Britain",
                    WordCount = 100
                },
            });

            // The BookInfo passed in is the same instance stored above, not a copy.
            Set<Book>(new DrasatorThinBook(
                "[img=\"cover.png\"] [\\img] [page] Dear Watson, [br] Goodbye friend!",
                Get<BookInfo>(1)));

            Set(new District
            {
                Id = 1,
                DataSource = DataSource.UniLogin,
                Name = "D1",
                SourceKey = "D1",
            });

            Set(new Institution
            {
                Id = 1,
                District = Get<District>(1),
                DataSource = DataSource.UniLogin,
                SourceKey = "I1",
                Name = "I1",
                InExperimental = false,
            });

            Set(new Institution
            {
                Id = 2,
                District = Get<District>(1),
                DataSource = DataSource.Local,
                SourceKey = "TWO",
                Name = "Two",
                InExperimental = false,
            });

            // InstitutionKey "TWO" matches the SourceKey of institution 2. Neither group sets an
            // Id, so these can be fetched with Get<T>() or GetWhere but not with Get<T>(id).
            Set(new ExternalGroup
            {
                ExternalType = 1,
                GroupType = "Class",
                InstitutionKey = "TWO",
                Key = "ALPHA",
                Level = "1",
                Name = "Alpha"
            });

            Set(new ExternalGroup
            {
                ExternalType = 1,
                GroupType = "Class",
                InstitutionKey = "TWO",
                Key = "BETA",
                Level = "1",
                Name = "Beta"
            });

            Set(new User
            {
                Id = 1,
                DataSource = DataSource.UniLogin,
                FullName = "1",
                IsTeacher = false,
                SourceKey = "1",
                Username = "1",
                Institutions = new List<Institution> { Get<Institution>(1L) },
            });
            
            // Differs from user 1 only in Id and FullName. Its SourceKey and Username are both
            // "1".
            Set(new User
            {
                Id = 2,
                DataSource = DataSource.UniLogin,
                FullName = "2",
                IsTeacher = false,
                SourceKey = "1",
                Username = "1",
                Institutions = new List<Institution> { Get<Institution>(1L) },
            });

            Set(new User
            {
                Id = 3,
                DataSource = DataSource.Local,
                FullName = "Three",
                IsTeacher = false,
                SourceKey = "THREE",
                Username = "THREE",
                Institutions = new List<Institution> { Get<Institution>(2) },
            });

            Set(new User
            {
                Id = 4,
                DataSource = DataSource.Local,
                FullName = "Four",
                IsTeacher = true,
                SourceKey = "FOUR",
                Username = "FOUR",
                Institutions = new List<Institution> { Get<Institution>(2) },
            });

            // Key "THREE" matches the SourceKey of user 3, and the user has an active student role
            // in group ALPHA at institution TWO.
            Set(new ExternalUser
            {
                ExternalType = (sbyte) DataSource.Local,
                Key = "THREE",
                GivenName = "Three",
                StudentAt = new List<ExternalUser.StudentRole>
                {
                    new ExternalUser.StudentRole
                    {
                        IsActive = true,
                        InstGroupKey = "ALPHA",
                        InstGroupName = "Alpha",
                        InstitutionKey = "TWO",
                        Role = "Student",
                    }
                }
            });

            // No stored User has SourceKey "FIVE", and this user's only role is inactive.
            Set(new ExternalUser
            {
                ExternalType = (sbyte) DataSource.Local,
                Key = "FIVE",
                GivenName = "Five",
                StudentAt = new List<ExternalUser.StudentRole>
                {
                    new ExternalUser.StudentRole
                    {
                        IsActive = false,
                        InstGroupKey = "ALPHA",
                        InstGroupName = "Alpha",
                        InstitutionKey = "TWO",
                        Role = "Student",
                    }
                }
            });

            // BookOptions holds 1, which is the Id of the only BookInfo. The user is user 1.
            Set(new UserSettings
            {
                Id = 1,
                User = Get<User>(1),
                InstitutionId = 1,
                DefaultReading = new ReadingSettings
                {
                    AllowedHelp = new HashSet<ReadingHelpType> {ReadingHelpType.PageTurn},
                    BookOptions = new HashSet<long> {1},
                    EndRule = ReadingSettings.TerminationRule.Page,
                    EndValue = null,
                    Font = "ComicSans",
                    FontSize =  50,
                    StartRule = ReadingSettings.FromRule.Continue,
                    StartValue = null,
                },
            });

            // CreatorId points at user 2 and the only member is user 1. CreationTime is taken from
            // the UTC clock when generation runs, so it is seven days before that moment.
            Set(new ReadingGroup
            {
                Id = 1,
                InstitutionId = 1,
                CreatorId = 2,
                CreationTime = DateTimeOffset.UtcNow.AddDays(-7),
                Title = "1",
                Description = "Description",
                IsHidden = false,
                Members = new List<long> { 1 },
            });

            // Reuses the stored BookInfo and UserSettings instances instead of building new ones.
            Set(new NextReadingBundle
            {
                UserId = 1,
                InstitutionId = 1,
                BookOptions = new List<BookInfo> { Get<BookInfo>(1) },
                UserSettings = Get<UserSettings>(1),
                BookProgress = new Dictionary<long, int>()
            });

            // Get<BookInfo>() returns the first stored BookInfo, which is Id 1 and matches BookId.
            // GlobalStartTime uses local time, while ReadingGroup uses UTC.
            Set(new SessionInfo
            {
                Id = 1,
                AudioFormat = ".wav",
                ClientVersion = "1.9.0",
                EyeTracker = "Tobii",
                EyeTrackerModel = "Herpderp",
                GlobalStartTime = DateTime.Now.AddMinutes(-2),
                Hidden = false,
                InstitutionId = 1,
                IsAudioRecorded = true,
                FirstPage = 0,
                LastPage = 1,
                IsCompleted = true,
                IsCorrected = false,
                IsEyeTracked = true,
                IsProcessed = SessionProcessed.Manually,
                IsSeen = false,
                LengthSeconds = 60f,
                PresentedWordsCount = 4,
                PresentedWPM = 4f,
                SeenWordsCount = 2,
                SeenWPM = 2f,
                Termination = SessionTermination.HelpRequest,
                TrackerId = "1234",
                ReadingId = null,
                UserId = 1,
                BookId = 1,
                Book = Get<BookInfo>()
            });

            // Wraps SessionInfo 1 and adds one event, one survey answer and a two-page layout.
            Set(new SessionData
            {
                Id = 1,
                Info = Get<SessionInfo>(1),
                CalibrationResult = null,
                Events = new List<SessionData.SessionEvent>
                {
                    new SessionData.SessionEvent(SessionData.SessionEventType.WordCalibrationDone, 1, 30)
                },
                SurveyAnswers = new List<SurveyAnswer>
                {
                    new SurveyAnswer(1, 2, "How did it go?", 3, 5f)
                },
                BookLayout = new BookLayout
                {
                    BookId = 1,
                    BookVersion = 0,
                    Font = "ComicSans",
                    LayoutVersion = 0,
                    Resoultion = new short[] { 1366, 768 },
                    data = new Dictionary<int, PageLayout>()
                    {
                        {0, new PageLayout
                        {
                            ImageKey = "cover.png",
                            ImageRect = new JsonRect(100, 100, 300, 300),
                            IsLastPage = false,
                            TokenBounds = new JsonTuple<int, int>(0, 2),
                        }},
                        {1, new PageLayout
                        {
                            ImageKey = null,
                            ImageRect = null,
                            TokenBounds = new JsonTuple<int, int>(3, 7),
                            IsLastPage = false,
                            Words = new List<WordMeasure>
                            {
                                new WordMeasure("Dear", "Dear", 0, 3, 50, false, false, 
                                    new JsonRect(100, 100, 50, 50)),
                                new WordMeasure("Watson", "Watson,", 1, 4, 50, true, false, 
                                    new JsonRect(150, 100, 100, 50)),
                                new WordMeasure("Goodbye", "Goodbye", 2, 6, 50, false, false, 
                                    new JsonRect(100, 150, 100, 50)),
                                new WordMeasure("friend", "friend!", 3, 7, 50, false, false, 
                                    new JsonRect(200, 150, 75, 50)),
                            }
                        }},
                    }
                }
            });

            // Only reads sessions already stored, so it must stay after the SessionData Set.
            var sessions = GetWhere<SessionData>(s => s.Info.UserId == 1L);
            // With the single generated session, lastSession is that session.
            var lastSession = sessions.MaxBy(s => (IComparable) s.Info.GlobalStartTime);
            
            // The counts and WPM values are sums over the user's sessions. With the one session
            // here, SeenWordsCount is 2, SeenWPM is 2, PresentedWordsCount is 4 and PresentedWPM
            // is 4.
            Set(new UserStats
            {
                User = Get<User>(1L),
                HasChanges = true,
                IsVisible = true,
                LastSession = lastSession.Info.GlobalStartTime,
                LastSessionId = lastSession.Id,
                TotalTime = Mathf.RoundToInt(sessions.Sum(s => s.LengthSeconds)),
                SeenWordsCount = sessions.Sum(s => s.Info.SeenWordsCount),
                SeenWPM = sessions.Sum(s => s.Info.SeenWPM),
                PresentedWordsCount = sessions.Sum(s => s.Info.PresentedWordsCount),
                PresentedWPM = sessions.Sum(s => s.Info.PresentedWPM),
                LongestPresentedWords = new List<string>{"One", "Two", "Three"},
                MisreadWords = sessions.SelectMany(s => s.Info.MisreadWords.Values).ToList(),
                CorrectedSeenWords = 0,
            });
        }
    }
}
