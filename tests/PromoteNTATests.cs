using Microsoft.Win32;
using Xunit;

// The library keeps static state and every test uses the same registry keys.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Assembly.PromoteNTA
{
    public class PromoteNTATests
    {
        private const string NewKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\TrayNotify";
        private const string OldKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\TrayNotify";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Passing false
        /// means a key that is already absent raises no error.
        /// </summary>
        public PromoteNTATests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(NewKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(OldKey, false);
        }

        private static void Write(string keyName, byte[] value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue("IconStreams", value, RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// State byte offset is the 20-byte header, then 1640 bytes per earlier record, then 528.
        /// For record 1 that is 20 + 1640 + 528 = 2188.
        /// </summary>
        private static byte StateByte(string keyName, int record)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                return ((byte[])key.GetValue("IconStreams"))[20 + 1640 * record + 528];
            }
        }

        private static byte[] NotepadAndFoo()
        {
            return TrayNotify.Program.BuildIconStreams(@"C:\Windows\notepad.exe", @"C:\Tools\Foo\foo.exe");
        }

        [Fact]
        public void ReadsTheStateOfTheNamedApplication()
        {
            byte[] value = NotepadAndFoo();
            // Sets foo's byte to 1, which the library should report as Hidden, while notepad stays
            // at 0 (NotifyOnly).
            value[20 + 1640 + 528] = 1;
            Write(NewKey, value);

            Assert.Equal(PromoteNTA.PromoteState.PS_Hidden, PromoteNTA.GetNotificationTrayAppState("foo.exe"));
            Assert.Equal(PromoteNTA.PromoteState.PS_NotifyOnly, PromoteNTA.GetNotificationTrayAppState("notepad.exe"));
            Assert.Equal(PromoteNTA.PromoteState.PS_NotFoundorError, PromoteNTA.GetNotificationTrayAppState("missing.exe"));
        }

        [Fact]
        public void PromotesOnlyTheNamedApplicationToShow()
        {
            Write(NewKey, NotepadAndFoo());

            // With no state given, promotion should set Show and return it.
            Assert.Equal(PromoteNTA.PromoteState.PS_Show, PromoteNTA.PromoteNotificationTrayApp("foo.exe"));
            Assert.Equal(PromoteNTA.PromoteState.PS_Show, PromoteNTA.GetNotificationTrayAppState("foo.exe"));
            Assert.Equal(PromoteNTA.PromoteState.PS_NotFoundorError, PromoteNTA.PromoteNotificationTrayApp("missing.exe"));
            // Only the matched record changes: notepad keeps 0 and foo gets 2 (Show).
            Assert.Equal(0, StateByte(NewKey, 0));
            Assert.Equal(2, StateByte(NewKey, 1));
        }

        [Fact]
        public void SetsTheChosenState()
        {
            Write(NewKey, NotepadAndFoo());

            // Part of a stored path, not just a file name, is enough to find notepad's record.
            Assert.Equal(PromoteNTA.PromoteState.PS_Hidden, PromoteNTA.PromoteNotificationTrayApp(@"Windows\notepad", PromoteNTA.PromoteState.PS_Hidden));
            Assert.Equal(PromoteNTA.PromoteState.PS_Hidden, PromoteNTA.GetNotificationTrayAppState(@"Windows\notepad"));
            Assert.Equal(1, StateByte(NewKey, 0));
        }

        [Fact]
        public void AnswersNotFoundWhenTheKeyOrTheValueIsMissing()
        {
            Assert.Equal(PromoteNTA.PromoteState.PS_NotFoundorError, PromoteNTA.GetNotificationTrayAppState("foo"));
            Assert.Equal(PromoteNTA.PromoteState.PS_NotFoundorError, PromoteNTA.PromoteNotificationTrayApp("foo"));

            // The key now exists but holds no IconStreams value, which still counts as not found.
            Registry.CurrentUser.CreateSubKey(NewKey).Close();
            Assert.Equal(PromoteNTA.PromoteState.PS_NotFoundorError, PromoteNTA.GetNotificationTrayAppState("foo"));
            Assert.Equal(PromoteNTA.PromoteState.PS_NotFoundorError, PromoteNTA.PromoteNotificationTrayApp("foo"));
        }

        [Fact]
        public void FallsBackToTheOlderKey()
        {
            // Only the older key holds the value, so the library has to fall back to it for both
            // reading and writing.
            Write(OldKey, NotepadAndFoo());

            Assert.Equal(PromoteNTA.PromoteState.PS_NotifyOnly, PromoteNTA.GetNotificationTrayAppState("foo"));
            Assert.Equal(PromoteNTA.PromoteState.PS_Show, PromoteNTA.PromoteNotificationTrayApp("foo"));
            Assert.Equal(2, StateByte(OldKey, 1));
        }

        [Fact]
        public void MatchesOtherCaseOnlyWhenTheSearchIsCaseInsensitive()
        {
            Write(NewKey, NotepadAndFoo());

            // With true, the uppercase name must not match the mixed-case stored path, so record 0
            // keeps byte 0. With false it matches and is set to Hidden.
            PromoteNTA.PromoteNotificationTrayApp(@"WINDOWS\NOTEPAD", true, PromoteNTA.PromoteState.PS_Hidden);
            Assert.Equal(0, StateByte(NewKey, 0));

            Assert.Equal(PromoteNTA.PromoteState.PS_Hidden, PromoteNTA.PromoteNotificationTrayApp(@"WINDOWS\NOTEPAD", false, PromoteNTA.PromoteState.PS_Hidden));
            Assert.Equal(PromoteNTA.PromoteState.PS_Hidden, PromoteNTA.GetNotificationTrayAppState(@"WINDOWS\NOTEPAD", false));
        }

        [Fact]
        public void ReadsAStateByteOutsideZeroToTwoAsNotFound()
        {
            byte[] value = TrayNotify.Program.BuildIconStreams(@"C:\Tools\Foo\foo.exe");
            // Offset 548 is record 0's state byte. A value of 7 has no matching state, so the read
            // should fail.
            value[20 + 528] = 7;
            Write(NewKey, value);

            Assert.Equal(PromoteNTA.PromoteState.PS_NotFoundorError, PromoteNTA.GetNotificationTrayAppState("foo"));
        }
    }
}
