/*
 * Fetches a player's large Steam avatar, checks that its size matches its byte count, and stores
 * it flipped vertically. Request awaits Steam and returns null for any image that fails the
 * checks. Each CreateTexture call then builds a new mipmapped, clamped RGBA32 texture from the
 * same stored buffer.
 */
using System;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;

namespace HelmetAvatars
{
    // Retains and validates Steam's raw RGBA pixel buffer.
    internal sealed class AvatarImage
    {
        private const int BytesPerPixel = 4;
        private const int MaxDimension = 512;

        private readonly int width;
        private readonly int height;

        // Rows flipped so that Unity's bottom-left origin renders the upright avatar.
        private readonly byte[] pixels;

        private AvatarImage(int width, int height, byte[] pixels)
        {
            this.width = width;
            this.height = height;
            this.pixels = pixels;
        }

        public static async Task<AvatarImage> Request(ulong steamId)
        {
            Steamworks.Data.Image? received = await SteamFriends.GetLargeAvatarAsync(steamId);
            // Rejects a missing image, a side of zero or above 512, absent data, or data whose
            // length is not width × height × 4; a 64×64 image must carry 16384 bytes. The long
            // product keeps the comparison from wrapping.
            if (received is not { Width: > 0 and <= MaxDimension, Height: > 0 and <= MaxDimension } avatar
                || avatar.Data is null
                || avatar.Data.Length != (long)avatar.Width * avatar.Height * BytesPerPixel)
            {
                return null;
            }

            int imageWidth = (int)avatar.Width;
            int imageHeight = (int)avatar.Height;
            int stride = imageWidth * BytesPerPixel;
            byte[] upright = new byte[avatar.Data.Length];
            // Copies row r into row height − r − 1: with height 4, row 0 lands in row 3 and row 3
            // in row 0.
            for (int row = 0; row < imageHeight; row++)
            {
                Buffer.BlockCopy(
                    avatar.Data,
                    row * stride,
                    upright,
                    (imageHeight - row - 1) * stride,
                    stride);
            }

            return new AvatarImage(imageWidth, imageHeight, upright);
        }

        // Caller owns and must destroy the returned Texture2D.
        public Texture2D CreateTexture()
        {
            Texture2D result = new(width, height, TextureFormat.RGBA32, true);
            try
            {
                result.name = "Steam helmet avatar";
                result.wrapMode = TextureWrapMode.Clamp;
                result.filterMode = FilterMode.Trilinear;
                result.SetPixelData(pixels, 0);
                // Builds the mip chain from level 0 and drops the CPU copy, so the texture cannot
                // be read or rewritten afterwards.
                result.Apply(true, true);
                return result;
            }
            catch
            {
                // Unity may allocate before rejecting a pixel-buffer mismatch.
                UnityEngine.Object.Destroy(result);
                throw;
            }
        }
    }
}
