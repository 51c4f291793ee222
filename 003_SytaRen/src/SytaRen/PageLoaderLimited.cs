/*
 * Keeps at most maxPages Page objects alive by tracking the order in which pages are used. Every
 * page request moves its index to the front of a list, and once the list grows past the limit, the
 * least recently requested pages are destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SytaRen
{
    public class PageLoaderLimited : PageLoader
    {
        [SerializeField] private int maxPages = 5;

        private LinkedList<int> visited;

        protected override void Awake()
        {
            base.Awake();

            visited = new LinkedList<int>();
        }

        protected override void Start()
        {
            base.Start();
            // Pages created indirectly, such as those loaded ahead by GetWord, also enter the
            // usage list through this listener.
            OnPageLoaded.AddListener(i => GetPage(i));
        }

        public override void ClearPages()
        {
            base.ClearPages();
            visited.Clear();
        }

        public override Page GetPage(int index)
        {
            Page page = base.GetPage(index);

            if (visited.Contains(index)) // Move page to front
            {
                visited.Remove(index);
                visited.AddFirst(index);
            }
            else // Add new page to front.
            {
                visited.AddFirst(index);
                // Example: with maxPages 5 and visited 4,3,2,1,0, requesting page 5 leaves
                // 5,4,3,2,1 and destroys page 0.
                while (visited.Count > maxPages) // Remove pages beyond limit.
                {
                    int removeIdx = visited.Last.Value;
                    DestroyPage(removeIdx);
                    visited.RemoveLast();
                }
            }

            return page;
        }

        public override void CollectCustomData(DataCollector data)
        {
            base.CollectCustomData(data);
            data["MaxPages"] = maxPages;
            data["Visited"] = visited != null ? string.Join(", ", visited) : null;
        }
    }
}
