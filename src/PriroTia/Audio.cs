/*
 * Plays sound effects and songs with two global volume settings, each multiplied by 0.1 and by a
 * per-call factor. Songs go through MonoGame's single MediaPlayer, so the pause, resume, stop and
 * state calls act on whatever song it is playing.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace PriroTia
{
    class Audio
    {
        public static int SFXVolume = 5;

        public static int SongVolume = 5;

        public static Dictionary<string, Song> SongCache;
        public static Dictionary<string, SoundEffect> SoundEffectCache;

        public static void PlaySFX(SoundEffect sfx, float volume = 1f, float pitch = 0f, float panning = 0f)
        {
            // With SFXVolume 5 and volume 1 the effect plays at 0.5, and 10 gives full volume.
            sfx.Play(SFXVolume * 0.1f * volume, pitch, panning);
        }

        public static bool IsSongPlaying()
        {
            return MediaPlayer.State == MediaState.Playing;
        }

        public static void PauseSong()
        {
            MediaPlayer.Pause();
        }

        public static void ResumeSong()
        {
            MediaPlayer.Resume();
        }

        public static void StopSong()
        {
            MediaPlayer.Stop();
        }

        public static void PlaySong(Song song, float volume = 1f, bool looping = true)
        {
            MediaPlayer.IsRepeating = looping;
            MediaPlayer.Play(song);
            // Set after Play from SongVolume, so a changed SongVolume only takes effect on the
            // next PlaySong or SetSongVolume call.
            MediaPlayer.Volume = SongVolume * 0.1f * volume;
        }

        public static void SetSongVolume(float volume)
        {
            MediaPlayer.Volume = SongVolume * 0.1f * volume;
        }

    }
}
