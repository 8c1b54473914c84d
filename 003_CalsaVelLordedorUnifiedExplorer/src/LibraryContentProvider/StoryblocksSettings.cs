/*
 * The Storyblocks provider's stored settings: the API's address, the account's keys and the
 * folder downloads go to. Kept in an XML file under the user's application data.
 */
using System;
using System.IO;
using CalsaVel.Lordedor.FileSystem;
using CalsaVel.Lordedor.Storyblocks.Request.Licensing;

namespace CalsaVel.Lordedor.LibraryContentProvider
{
    public class StoryblocksSettings
    {
        public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalsaVel", "UnifiedExplorer", "Storyblocks.xml");

        /// <summary>
        /// The Storyblocks API stand-in on this machine (stubs/StoryblocksServer) unless set otherwise.
        /// </summary>
        public string ApiUrl { get; set; } = "http://localhost:5180";
        public AccountKeys Keys { get; set; } = new AccountKeys();
        public string ContentDir { get; set; } = ContentFolder.Default;
    }
}
