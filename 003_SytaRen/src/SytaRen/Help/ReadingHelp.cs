using SytaRen.TransferModel.Planning;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SytaRen.Help {
    /// <summary>
    /// Represents a certain help to be used by the patient during reading.
    /// </summary>
    public abstract class ReadingHelp {
        public bool isInteractive { get; set; }

        /// <summary>
        /// Unique name of the ReadingHelp
        /// </summary>
        public abstract string GetName();

        /// <summary>
        /// To determine the instance type in code.
        /// </summary>
        public abstract ReadingHelpType GetHelpType();

        public abstract string GetSpriteName();

        public virtual bool IsVisual() { return true; }

        /// <summary>
        /// The default transform hands back the word unchanged and at once.
        /// </summary>
        public virtual void TransformWord(string word, string language, Action<string> callback) {
            callback.Invoke(word);
        }

        public virtual bool DependencySatisfied(IEnumerable<ReadingHelpType> enabledIds) {
            return true;
        }

        /// <summary>
        /// Returns the help types that must also be enabled; by default none.
        /// </summary>
        public virtual IEnumerable<ReadingHelpType> ToBeSatisfied(IEnumerable<ReadingHelpType> enabledHelpTypes) {
            return new ReadingHelpType[] { };
        }

        public Sprite GetSprite() {
            return Resources.Load<Sprite>(GetSpriteResourcePath(true));
        }

        public Sprite GetSpriteDisabled() {
            return Resources.Load<Sprite>(GetSpriteResourcePath(false));
        }

        /// <summary>
        /// Gets the sprite name + enabled / disabled suffix if not enabled
        /// </summary>
        /// <param name="enabled">To retrieve the enabled or disabled sprite</param>
        public string GetSpriteResourcePath(bool enabled) {
            // Paths are relative to a Resources folder. Example: "dwellhelp_spell" disabled gives
            // "Sprites/dwellhelp_spell_disabled". Resources.Load returns null when no sprite is
            // found.
            string spritePath = "Sprites/" + GetSpriteName();

            if (!enabled)
                spritePath += "_disabled";

            return spritePath;
        }
    }
}
