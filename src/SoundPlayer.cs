/*
 * Wraps a WPF MediaPlayer to play one sound file, tracking IsPlaying and raising PlayCompleted
 * both when playback ends by itself and when Stop halts it. SoundLocation must be set before Play,
 * because only its setter opens the media.
 */
using System;
using System.Windows.Media;

namespace pelmeDex
{
    public class SoundPlayer
    {
        public SoundPlayer()
        {
            player.MediaEnded += Player_MediaEnded;
        }

        public bool IsPlaying { get; set; } = false;


        private void Player_MediaEnded(object sender, EventArgs e)
        {
            IsPlaying = false;
            PlayCompleted?.Invoke();
        }

        public delegate void PlayCompletedHandler();

        public event PlayCompletedHandler PlayCompleted;

        private readonly MediaPlayer player = new MediaPlayer();

        private string soundLocation;

        public string SoundLocation
        {
            get {  return soundLocation;  }
            set
            {
                soundLocation = value;

                if (soundLocation != null)
                {
                    // new Uri needs an absolute path or URI; a relative string throws
                    // UriFormatException.
                    player.Open(new Uri(soundLocation));
                }
            }
        }
        
        public void Play()
        {
            IsPlaying = true;
            player.Play();
        }

        public void Stop()
        {
            // The guard makes Stop do nothing, and raise no PlayCompleted, when nothing is
            // playing.
            if(IsPlaying)
            {
                IsPlaying = false;
                player.Stop();
                PlayCompleted?.Invoke();
            }
        }

    }
}
