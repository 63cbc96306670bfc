namespace forever.LiveState;

using forever.Terrain;
using Wire = forever.Codec.Wire;
