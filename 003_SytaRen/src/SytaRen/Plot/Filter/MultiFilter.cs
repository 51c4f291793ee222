using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// MultiFilter consists of several predicates and is configured by its value index,
    /// i.e. Value = 3 -> Chooses the third predicate from the list passed in the constructor.
    /// </summary>
    /// <typeparam name="T">Type to filter upon</typeparam>
    public class MultiFilter<T> : IPlotFilter<T>, IHaveSettings
    {
        /// <summary>
        /// List Of predicates to choose from.
        /// </summary>
        private List<Func<T, IEnumerable<T>, bool>> predicates;

        /// <summary>
        /// Execution time priority.
        /// </summary>
        private Urgency urgency;

        /// <summary>
        /// Serves as key.
        /// </summary>
        private readonly string _id;

        /// <summary>
        /// Index into predicates; Matches indexes with it directly, so it must stay within 0 and
        /// Count - 1.
        /// </summary>
        private int _value;

        /// <summary>
        /// Index of the predicate to choose and apply upon Matches. 
        /// Invokes OnFilterChanged.
        /// </summary>
        public virtual int Value
        {
            get { return _value; }

            set
            {
                _value = value;
                // Raised on every assignment, even when the index is unchanged.
                OnFilterChanged.Invoke();
            }
        }

        /// <summary>
        /// Returns number of predicates the filter consists of.
        /// </summary>
        public int Count
        {
            get { return predicates.Count; }
        }

        // Usually triggered by UI
        public UnityEvent OnFilterChanged { get; } = new UnityEvent();

        /// <summary>
        /// Constructor to initialize all fields.
        /// </summary>
        /// <param name="id">Serves as key.</param>
        /// <param name="urgency">Execution time priority</param>
        /// <param name="predicates">Predicates upon which one will be applied using current Value to index</param>
        public MultiFilter(string id, Urgency urgency, params Func<T, IEnumerable<T>, bool>[] predicates)
        {
            this.urgency = urgency;
            // Called in the constructor so predicates is never null afterwards.
            SetPredicates(predicates);
            _id = id;
        }

        /// <summary>
        /// To be extendable without having to expose predicates.
        /// </summary>
        protected void SetPredicates(IEnumerable<Func<T, IEnumerable<T>, bool>> predicates)
        {
            // Copied into a new list, so later changes to the source sequence have no effect.
            this.predicates = predicates.ToList();
        }

        public virtual Urgency GetUrgency() => urgency;

        /// <summary>
        /// Default implementation. Does not need to be initialized.
        /// </summary>
        /// <param name="data">Full dataset potentially used for initialization</param>
        /// <param name="reset">Sets state to default</param>
        public virtual void Initialize(IEnumerable<T> data, bool reset = false)
        {
            if (reset)
            {
                // Index 0 is the default selection after a reset.
                Value = 0;
            }
        }

        public virtual bool Matches(T t, IEnumerable<T> all) => predicates[Value](t, all);

        public string GetID() => _id;

        /// <summary>
        /// Default setting is Value.
        /// </summary>
        public virtual object GetSettings() => Value;

        public virtual void SetSettings(object settings)
        {
            // Values that are not an int are ignored and leave the current index unchanged.
            if (settings is int val)
            {
                Value = val;
            }
        }
    }
}
