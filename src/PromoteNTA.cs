using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Assembly.PromoteNTA
{
    /// <summary>
    /// Static helper for the current user's tray icon settings. It reads and rewrites the binary
    /// "IconStreams" value as a 20-byte header followed by fixed 1640-byte records, one per icon.
    /// </summary>
    public class PromoteNTA : Component
    {
        /// <summary>
        /// The numeric values match the state byte stored at offset 528 of each record, so a state
        /// is written as its integer value.
        /// </summary>
        public enum PromoteState : int
        {
            /// <summary>
            /// This specifies that the application could not be found or something went wrong with the registry access
            /// </summary>
            PS_NotFoundorError = -1,
            
            /// <summary>
            /// This specifies that the application has been set to NotifyOnly
            /// </summary>
            PS_NotifyOnly = 0,
            
            /// <summary>
            /// This specified that the application has been set to Hidden
            /// </summary>
            PS_Hidden = 1,
            
            /// <summary>
            /// This specifies that the application has been set to Show
            /// </summary>
            PS_Show = 2
        }
        
        #region Members
        [ThreadStatic]
        private static PromoteState gPromoteState = PromoteState.PS_NotFoundorError;
        [ThreadStatic]
        private static bool getValue = false;
        #endregion
        
        #region Exposed Functions
        /// <summary>
        /// Gets the state of the notification area application (is it hidden?)
        /// </summary>
        /// <param name="applicationName">The name of the application</param>
        /// <returns>The current state of the application</returns>
        public static PromoteState GetNotificationTrayAppState(string applicationName)
        {
            return GetNotificationTrayAppState(applicationName, true);
        }
        
        /// <summary>
        /// Gets the state of the notification area application (is it hidden?)
        /// </summary>
        /// <param name="applicationName">The name of the application</param>
        /// <param name="caseSensitive">The state of case sensitivity whilst searching</param>
        /// <returns>The current state of the application</returns>
        public static PromoteState GetNotificationTrayAppState(string applicationName, bool caseSensitive)
        {
            // The getter reuses the setter path, and this static flag makes that path only read
            // the state byte and skip the registry write. The flag is kept per thread, so
            // concurrent calls don't share it.
            getValue = true;
            try
            {
                return PromoteNotificationTrayApp(applicationName, caseSensitive);
            }
            finally
            {
                // Reset in finally so a failure during a read cannot leave later set calls stuck
                // in read-only mode.
                getValue = false;
            }
        }

        /// <summary>
        /// Simply promotes the NTA (Notification Tray Application) to Show - no rehide
        /// </summary>
        /// <param name="applicationName">The name of the application</param>
        /// <returns>The new promotion state</returns>
        public static PromoteNTA.PromoteState PromoteNotificationTrayApp(string applicationName)
        {
            return PromoteNotificationTrayApp(applicationName, true, PromoteState.PS_Show);
        }

        /// <summary>
        /// Simply promotes the NTA (Notification Tray Application) to Show, considering case sensitivity of search - no rehide
        /// </summary>
        /// <param name="applicationName">The name of the application</param>
        /// <param name="caseSensitive">The state of case sensitivity whilst searching</param>
        /// <returns>The new promotion state</returns>
        public static PromoteNTA.PromoteState PromoteNotificationTrayApp(string applicationName, bool caseSensitive)
        {
            return PromoteNotificationTrayApp(applicationName, caseSensitive, PromoteState.PS_Show);
        }

        /// <summary>
        /// Promotes a Notification Tray Application to the specified state
        /// </summary>
        /// <param name="applicationName">The name of the application</param>
        /// <param name="promoteState">The state to change promotion to (the enum)</param>
        /// <returns>The new promotion state</returns>
        public static PromoteNTA.PromoteState PromoteNotificationTrayApp(string applicationName, PromoteState promoteState)
        {
            return PromoteNotificationTrayApp(applicationName, true, promoteState);
        }

        /// <summary>
        /// Promotes a Notification Tray Application to the specified state
        /// </summary>
        /// <param name="applicationName">The name of the application</param>
        /// <param name="caseSensitive">The state of case sensitivity whilst searching</param>
        /// <param name="promoteState">The state to change promotion to (the enum)</param>
        /// <returns>The new promotion state</returns>
        public static PromoteNTA.PromoteState PromoteNotificationTrayApp(string applicationName, bool caseSensitive, PromoteState promoteState)
        {
            #region Obtains registry key and verifies support/existance
            RegistryKey promoteKey;
            
            # region try...catch
            // Any failure while locating the key or value (missing key, missing value, access
            // denied) is reported as PS_NotFoundorError instead of being thrown.
            try
            {
                // we assume we're using vista
                promoteKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\TrayNotify", true);

                // OpenSubKey returns null for a missing key, so each location is tried in turn
                // before giving up.
                if (promoteKey == null)
                {
                    // not vista - fall back to the older location
                    promoteKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\TrayNotify", true);
                }
                
                if (promoteKey == null)
                {
                    // Cannot find either the new path OR the older path
                    throw new WarningException("Cannot access required unmanaged API resources","Required registry key is unable to be accessed/found");
                }
                
                // Checked here so the later cast and the header split below always have a value to
                // work on.
                if (promoteKey.GetValue("IconStreams") == null)
                {
                    throw new WarningException("Cannot access required unmanaged API resources", "Required registry value is unable to be found/read");
                }
            }
            catch
            {
                return PromoteState.PS_NotFoundorError;
            }
            # endregion
            #endregion
            #region Filters actual bytes from rest of the (annoying) data
            byte[] fullBinarySuckHole = (byte[])promoteKey.GetValue("IconStreams");
            // Everything after the 20-byte header is icon data. For a 3300-byte value, this is
            // 3280 bytes, or two 1640-byte records.
            byte[] notificationIcons = new byte[fullBinarySuckHole.Length - 20];
            // the 20 byte header preceding the icon data
            byte[] metaData = new byte[20];
            int i;

            // Splits the value: bytes 0-19 go to the header and byte 20 onward goes to the icon
            // data at index i - 20.
            for (i = 0; i < fullBinarySuckHole.Length; i++)
            {
                if (i <= 19)
                {
                    metaData[i] = fullBinarySuckHole[i];
                }
                else
                {
                    notificationIcons[i - 20] = fullBinarySuckHole[i];
                }
            }
            #endregion
            // stores our bytes into blocks, as we can only find length of data using a clever method
            ArrayList storedBlocks = StoreBlocks(notificationIcons);
            
            string currentItem = null;
            bool exists = false;
            int finalBlock = 0;
            
            #region Obtain current state
            for (int outerCount = 0; outerCount < storedBlocks.Count; outerCount++)
            {
                // Each record's name text starts empty, so no text runs over from the one before.
                currentItem = null;
                // Only the first 528 bytes of each 1640-byte record are read, because they hold
                // the application path. The rest of the record is skipped.
                for (int innerCount = 0; innerCount < 1639; innerCount++)
                {
                    if (innerCount < 528)
                    {
                        currentItem += Convert.ToChar(((List<byte>)storedBlocks[outerCount])[innerCount]);

                        // At index 526 the accumulated name text is complete, so the match is
                        // tried once per record at that point.
                        if (innerCount.Equals(526))
                        {
                            // try and determine if we're vista
                            string rot13Del = Environment.OSVersion.Version.Major >= 6 ? Transform(currentItem) : currentItem.Trim();

                            // Strips the NUL characters left by reading UTF-16 text one byte at a
                            // time, so the path becomes comparable text.
                            string stringToCheck = Regex.Replace(rot13Del, "\0+", "");
                            stringToCheck = caseSensitive ? stringToCheck : stringToCheck.ToLower();

                            // This is a substring match, so the first record whose path contains
                            // the name wins. For example, "note" also matches "notepad.exe".
                            if (stringToCheck.Contains(caseSensitive ? applicationName : applicationName.ToLower()))
                            {
                                currentItem = null;
                                finalBlock = outerCount; exists = true;
                                break;
                            }
                        }
                    }
                }
                if (exists)
                {
                    break;
                }
            }
            #endregion
            // If no record matched, nothing is written and the method returns PS_NotFoundorError.
            gPromoteState = PromoteState.PS_NotFoundorError;
            if (exists)
            {
                if (getValue)
                {
                    // Determine the state of the notification
                    switch (((List<byte>)storedBlocks[finalBlock])[528])
                    {
                            // notify only
                        case 0: gPromoteState = PromoteState.PS_NotifyOnly; break;
                            // hidden
                        case 1: gPromoteState = PromoteState.PS_Hidden; break;
                            // show
                        case 2: gPromoteState = PromoteState.PS_Show; break;
                            // otherwise - not found or error...
                        default: gPromoteState = PromoteState.PS_NotFoundorError; break;
                    }
                }
                else
                {
                    
                    // The enum's integer value (0, 1 or 2) is the byte stored in the record.
                    // Here we change the bytes to promote the specified element into the requested state
                    ((List<byte>)storedBlocks[finalBlock])[528] = (byte)promoteState;

                    // retrieve the original format
                    byte[] original = GetOriginalFormat(storedBlocks, notificationIcons.Length);

                    // The 20-byte header must come first so that Explorer reads the records at
                    // their original offsets.
                    byte[] finalArray = Combine(metaData, original);

                    try
                    {
                        // The key was opened writable above, which is what allows this write.
                        promoteKey.SetValue("IconStreams", finalArray);
                        gPromoteState = promoteState;
                    }
                    catch
                    {
                        throw new WarningException("Cannot write to the unmanaged API resources", "Required registry value is unable to be written to; ensure you have appropriate permissions");
                    }
                }
            }

            return gPromoteState;
        }
        #endregion

        #region Internal functions and procedures
        /// <summary>
        /// Combines two byte arrays
        /// </summary>
        /// <param name="first">The first byte array</param>
        /// <param name="second">The second byte array</param>
        /// <returns>The combined array</returns>
        private static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] bytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
            return bytes;
        }

        /// <summary>
        /// Gets the original arraylist format as an array
        /// </summary>
        /// <param name="list">The list to convert</param>
        /// <returns>An array from the arraylist</returns>
        private static byte[] GetOriginalFormat(ArrayList list, int bufferSize)
        {
            int index = 0;
            byte[] buffer = new byte[bufferSize];

            for (int i = 0; i < list.Count; i++)
            {
                for (int j = 0; j < ((List<byte>)list[i]).Count; j++)
                {
                    buffer[index] = ((List<byte>)list[i])[j];
                    index++;
                }
            }

            return buffer;
        }

        /// <summary>
        /// Uses a blocking technique to store blocks in an array list (see below)
        /// </summary>
        /// <param name="all">The data to stream</param>
        /// <returns>An arraylist block of data</returns>
        private static ArrayList StoreBlocks(byte[] all)
        {
            // this is called 'blocking'; the data has a stride of 1640 bytes
            ArrayList list = new ArrayList();
            List<byte> inner = new List<byte>();
            
            int j = 1639;
            
            for (int i = 0; i < all.Length; i++)
            {
                inner.Add(all[i]);
                if (i == j)
                {
                    list.Add(inner);
                    inner = new List<byte>();
                    j += 1640;
                }
            }

            return list;
        }

        /// <summary>
        /// Converts a string to a rot13 string (or reverts)
        /// </summary>
        /// <param name="value">The string to convert</param>
        /// <returns>The rot13 converted string</returns>
        private static string Transform(string value)
        {
            char[] array = value.ToCharArray();

            #region Somewhere a heart is broken
            for (int i = 0; i < array.Length; i++)
            {
                int number = array[i];

                if (number >= 'a' && number <= 'z')
                {
                    // Letters after 'm' wrap back by 13 and letters up to 'm' move forward by 13,
                    // so the result always stays within 'a' to 'z'.
                    if (number > 'm')
                    {
                        number = number - 13;
                    }
                    else
                    {
                        number = number + 13;
                    }
                }
                else if (number >= 'A' && number <= 'Z')
                {
                    if (number > 'M')
                    {
                        number = number - 13;
                    }
                    else
                    {
                        number = number + 13;
                    }
                }
                array[i] = (char)number;
            }
            #endregion
            return new string(array);
        }
        #endregion
    }
}
