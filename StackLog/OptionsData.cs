namespace StackLog
{
    // This is the data we intend to save in the options profile
    public class OptionsData
    {
        public float MusicVolume = 0f;
        public float SfxVolume = 0f;

        public bool PlayMusic;
    }
}
