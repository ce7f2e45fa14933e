/*
 * Carries text to show the user and an optional sound name; a null or empty sound means no sound
 * should play.
 */
namespace StackLog
{
    public class DesiredUserMessage
    {
        string _text;
        string _sound;

        public string Text { get { return _text; } }
        public string Sound { get { return _sound; } }
        public bool wantsToPlaySound { get { return !string.IsNullOrEmpty(_sound); } }

        public DesiredUserMessage(string text, string sound)
        {
            _text = text;
            _sound = sound;
        }
    }
}
