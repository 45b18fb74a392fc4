using System;

namespace Janus.Licensing
{
    class WellRNG512
    {
        private UInt32 _index;
        private UInt32 _mask;
        private UInt32 _multiplier;
        private UInt32[] _state;
        
        public WellRNG512(UInt32 mask, UInt32 multiplier)
        {
            _state = new UInt32[16];
            _mask = mask;
            _multiplier = multiplier;
            // Seeding with 0 here means rand() works before the caller's init().
            init(0);

        }
        /// <summary>
        /// Generates pseudo-random numbers based on WELL pseudo random number 
        /// generator approach. Seed is the previous 15 numbers and index which is 
        /// just a counter for the current position.
        /// </summary>
        /// <returns>The random number</returns>
        public UInt32 rand()
        {
            UInt32 a = _state[_index];
            // Reads state 13 and 9 places ahead, modulo 16 via & 15.
            UInt32 c = _state[(_index + 13) & 15];
            UInt32 b = a ^ c ^ (a << 16) ^ (c << 15);
            c = _state[(_index + 9) & 15];
            c ^= (c >> 11);
            _state[_index] = b ^ c;
            a = _state[_index];
            UInt32 d = a ^ ((a << 5) & 3661901088);
            // +15 & 15 steps the index back one slot, wrapping 0 to 15.
            _index = (_index + 15) & 15;
            a = _state[_index];
            _state[_index] = (UInt32)(a ^ b ^ d ^ (a << 2) ^ (b << 18) ^ (c << 28));
            return _state[_index];

        }

        public void init(UInt32 seed)
        {
            _index = 0;
            for (int i = 0; i < 16; i++)
            {
                // unchecked wraps the multiply and add modulo 2^32. Each slot also gets the mask
                // shifted right by its index.
                _state[i] = unchecked(seed + (UInt32) i * _multiplier) ^ (_mask >> i);
            }
        }
    }
}
