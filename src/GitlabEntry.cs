namespace C4Updater
{
    /* One entry of the update list */
    class GitlabEntry
    {
        public ulong version;
        public string name;
        public string path;
    }
}
