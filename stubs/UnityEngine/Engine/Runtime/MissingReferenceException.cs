// Stands in for the Unity engine: MissingReferenceException, thrown for a reference to a destroyed object.
using System;

namespace UnityEngine
{
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message)
            : base(message)
        {
        }
    }
}
