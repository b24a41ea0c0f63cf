namespace MilaLia.Neutro.Agent.tests
{
    /// <summary>
    /// An item of the dictionary ConcurrentDictionaryChanges counts and changes.
    /// </summary>
    class MyItem
    {
        internal int Id { get; private set; }

        internal string Name { get; private set; }

        internal MyItem( int id, string name )
        {
            Id = id;
            Name = name;
        }
    }
}
