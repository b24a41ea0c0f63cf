/*
 * Exercises reading a ConcurrentDictionary while another thread removes entries from it. The
 * constructor fills keys 0 to 999. Main then starts a counting thread and a removing thread, which
 * share only dict and the removeTerminated flag. The remover deletes the odd keys one every 100 ms
 * and then sets the flag, which ends the counter's loop after its current pass. Main joins only
 * the counter.
 */
namespace MilaLia.Neutro.Agent.tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;

    class ConcurrentDictionaryChanges
    {
        private const int NUM_ITEMS = 1000;
        private const int COUNT_PAUSE = 5;

        /// <summary>
        /// Declared through the IDictionary interface, so Remove below goes through it. The
        /// underlying ConcurrentDictionary allows enumeration and removal at the same time without
        /// throwing.
        /// </summary>
        private IDictionary< int, MyItem > dict = new ConcurrentDictionary< int, MyItem >();

        /// <summary>
        /// Written only by the removing thread after its last removal, and read by the counting
        /// loops as their exit condition.
        /// </summary>
        private bool removeTerminated = false;



        internal ConcurrentDictionaryChanges()
        {
            fillDict();
        }

        /// <summary>
        /// Fill the dictionary.
        /// </summary>
        private void fillDict()
        {
            for ( int i = 0; i < NUM_ITEMS; ++i )
            {
                dict[ i ] = new MyItem( i, "MyItem " + i ); 
            }
        }

        /// <summary>
        /// Count odd items using a lambda expression.
        /// </summary>
        private void countDictThreadBody()
        {
            while ( !removeTerminated )
            {
                Console.Write( "Begin count..." );
                // At COUNT_PAUSE ms per item, a pass over 1000 values takes about 5 s. In that
                // time the remover deletes about 50 odd keys, so successive counts fall from 500
                // toward 0.
                int count = dict.Values.Count( myitem =>
                    { Thread.Sleep( COUNT_PAUSE ); return myitem.Id % 2 != 0; } );
                Console.WriteLine( " ..value: {0}", count );
            }
        }

        /// <summary>
        /// Count odd items using a foreach.
        /// </summary>
        private void countDict2ThreadBody()
        {
            while ( !removeTerminated )
            {
                Console.Write( "Begin count..." );
                int count = 0;
                // Same count as the lambda version, but over keys, so the item objects are never
                // touched.
                foreach( int key in dict.Keys )
                {
                    Thread.Sleep( COUNT_PAUSE );
                    if ( key % 2 != 0 ) count++;
                }

                Console.WriteLine( " ..value: {0}", count );
            }
        }
   private void removeFromDictThreadBody()
        {
            // Starts at 1 and steps by 2, so it deletes the 500 odd keys 1, 3, ..., 999 in about
            // 50 s. Even keys stay.
            for ( int i = 1; i < NUM_ITEMS; i += 2 )
            {
                dict.Remove( i );
                Console.WriteLine( "Removing {0}", i );
                Thread.Sleep( 100 );
            }


            removeTerminated = true;
        }
   public static void Main(string[] args)
   {
       ConcurrentDictionaryChanges c = new ConcurrentDictionaryChanges();
       Thread thread_count = new Thread(new ThreadStart(c.countDict2ThreadBody));
       Thread thread_remove = new Thread(new ThreadStart(c.removeFromDictThreadBody));
       thread_count.Start();
       thread_remove.Start();
       thread_count.Join();
   }
    }
}
