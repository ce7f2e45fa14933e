// Stand-in for the console's game pad (a device): a virtual SDL game controller, attached through
// the SDL2 library that MonoGame already loads, so that GamePad.GetState(PlayerIndex.One) reads it.
// Each frame its buttons are set from the keyboard (the key map is in README); tests press its
// buttons directly.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Input;

namespace Stubs
{
    public static class VirtualGamePad
    {
        private const string Sdl = "libSDL2-2.0.so.0";
        private const int JoystickTypeGameController = 1;

        [DllImport(Sdl, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);

        [DllImport(Sdl, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport(Sdl, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        [DllImport(Sdl, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

        // SDL's game controller button numbers, in the order a virtual game controller maps them.
        private static readonly Dictionary<Buttons, int> ButtonIndex = new Dictionary<Buttons, int>
        {
            { Buttons.A, 0 }, { Buttons.B, 1 }, { Buttons.X, 2 }, { Buttons.Y, 3 },
            { Buttons.Back, 4 }, { Buttons.BigButton, 5 }, { Buttons.Start, 6 },
            { Buttons.LeftStick, 7 }, { Buttons.RightStick, 8 },
            { Buttons.LeftShoulder, 9 }, { Buttons.RightShoulder, 10 },
            { Buttons.DPadUp, 11 }, { Buttons.DPadDown, 12 }, { Buttons.DPadLeft, 13 }, { Buttons.DPadRight, 14 },
        };
        // SDL's trigger axes. SDL reads a trigger's whole range onto 0..1, so one rests at short.MinValue.
        private static readonly Dictionary<Buttons, int> TriggerAxis = new Dictionary<Buttons, int>
        {
            { Buttons.LeftTrigger, 4 }, { Buttons.RightTrigger, 5 },
        };

        public static readonly Dictionary<Keys, Buttons> KeyMap = new Dictionary<Keys, Buttons>
        {
            { Keys.Up, Buttons.DPadUp }, { Keys.Down, Buttons.DPadDown },
            { Keys.Left, Buttons.DPadLeft }, { Keys.Right, Buttons.DPadRight },
            { Keys.Enter, Buttons.Start }, { Keys.Back, Buttons.Back },
            { Keys.A, Buttons.A }, { Keys.B, Buttons.B }, { Keys.X, Buttons.X }, { Keys.Y, Buttons.Y },
            { Keys.Q, Buttons.LeftShoulder }, { Keys.E, Buttons.RightShoulder },
            { Keys.Z, Buttons.LeftTrigger }, { Keys.C, Buttons.RightTrigger },
        };

        private static IntPtr _joystick = IntPtr.Zero;
        private static readonly HashSet<Buttons> _pressed = new HashSet<Buttons>();
        private static KeyboardState _keyboard;

        /// <summary>Attaches the controller once; MonoGame sees it after its next event poll.</summary>
        public static void Attach()
        {
            if (_joystick != IntPtr.Zero)
            {
                return;
            }
            int index = SDL_JoystickAttachVirtual(JoystickTypeGameController, 6, ButtonIndex.Count, 0);
            if (index >= 0)
            {
                _joystick = SDL_JoystickOpen(index);
                foreach (int axis in TriggerAxis.Values)
                {
                    SDL_JoystickSetVirtualAxis(_joystick, axis, short.MinValue);
                }
            }
        }

        /// <summary>Presses or releases one button of the pad.</summary>
        public static void SetButton(Buttons button, bool down)
        {
            if (down == _pressed.Contains(button))
            {
                return;
            }
            if (down)
            {
                _pressed.Add(button);
            }
            else
            {
                _pressed.Remove(button);
            }
            if (_joystick == IntPtr.Zero)
            {
                return;
            }
            if (TriggerAxis.ContainsKey(button))
            {
                SDL_JoystickSetVirtualAxis(_joystick, TriggerAxis[button], down ? short.MaxValue : short.MinValue);
            }
            else
            {
                SDL_JoystickSetVirtualButton(_joystick, ButtonIndex[button], down ? (byte)1 : (byte)0);
            }
        }

        /// <summary>Presses or releases the mapped buttons whose keys went down or up since the last call.</summary>
        public static void UpdateFromKeyboard()
        {
            KeyboardState keyboard = Keyboard.GetState();
            foreach (KeyValuePair<Keys, Buttons> pair in KeyMap)
            {
                if (keyboard.IsKeyDown(pair.Key) != _keyboard.IsKeyDown(pair.Key))
                {
                    SetButton(pair.Value, keyboard.IsKeyDown(pair.Key));
                }
            }
            _keyboard = keyboard;
        }
    }
}
