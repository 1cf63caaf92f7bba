/*
 * Loads content by file name: effects, textures, sounds, models, songs and bitmap fonts. Effects,
 * textures and fonts need a GraphicsDevice, and prestreaming can be supported per content type.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace GameWork.Streaming
{
    public interface IContentLoader
    {
        bool DoesPrestreaming(EContentType type);

        /// <summary>
        /// Reports whether prestreaming did not run, is still going, or has finished for this file.
        /// </summary>
        EPrestreamResult Prestream(string filepath, EContentType type);
        
        Effect LoadEffect(GraphicsDevice device, string sourceFilename);
        Texture2D LoadTexture(GraphicsDevice device, string filename);
        SoundEffect LoadSound(string filename);
        Model LoadModel(string filename);
        Song LoadSong(string filename);
		GameWork.Graphics.BitmapFont LoadFont(GraphicsDevice device, string filename);

        bool UsesRelativePathing();

        void Dispose();
    }
}
