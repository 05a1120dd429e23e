/*
 * Channel models numbered 0 to 10; a profile's model picks its minimum ranking size.
 */
namespace WeldaVel
{
    public enum BrilariaChannelType
    {
        MINI = 0,
        S_DN = 1,
        S_TH = 2,
        LR_DN = 3,
        LR_TH = 4,
        PTZ = 5,
        SDL_DN = 6,
        SDL_TH = 7,
        LRDL_DN = 8,
        LRDL_TH = 9,
        ATK = 10
    };
}
