/*
 * Holds a static table that maps each channel type to a minimum frame size, as a (width, height)
 * tuple. Every listed type gets 640×480.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using System.Management;

namespace WeldaVel
{
    public static class BrilariaDefintions
    {
        /// <summary>
        /// These fields must stay above BrilariaChannelSize, because static initializers run in
        /// text order and the dictionary would otherwise read them as 0.
        /// </summary>
        static int MinChannelSizeHeight = 480;
        static int MinChannelSizeWidth = 640;

        /// <summary>
        /// Every type falls into the default case, so this returns the width (640) for every
        /// channel type.
        /// </summary>
        private static int GetMinResolution(BrilariaChannelType type)
        {
            switch (type)
            {
                default: return MinChannelSizeWidth;
            }
        }
        
        /// <summary>
        /// Item1 is the width and Item2 is the height. Reading a type that is not listed through
        /// the indexer throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<BrilariaChannelType, Tuple<int, int>> BrilariaChannelSize = new Dictionary<BrilariaChannelType, Tuple<int, int>>{
            { BrilariaChannelType.MINI , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.S_DN , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.S_TH , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.LR_DN , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.LR_TH , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.PTZ , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.SDL_DN , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.SDL_TH , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.LRDL_DN , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.LRDL_TH , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)},
            { BrilariaChannelType.ATK , new Tuple<int, int>(MinChannelSizeWidth, MinChannelSizeHeight)}
        };
    }
}
