/*
 * Plain data holder pairing a script command word and an editor number with a list of argument
 * models; the list reference is stored as given, and the parameterless constructor leaves it null.
 */
using System.Collections.Generic;

namespace RMGlib.Core.Utility
{
    public class ScriptModel
    {
        public ScriptModel()
        {
        }

        public ScriptModel(string commandWord, int editorNumber, List<ArgumentModel> argumentModel)
        {
            this.commandWord = commandWord;
            this.editorNumber = editorNumber;
            this.argumentModel = argumentModel;
        }

        public string commandWord { get; set; }

        public int editorNumber { get; set; }

        public List<ArgumentModel> argumentModel { get; set; }
    }
}
