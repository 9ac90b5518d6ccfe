/*
 * Pairs a number with a status; NumberStatus is an empty abstract record that concrete status
 * kinds derive from.
 */
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace CytaZo
{
    public struct NumberState
    {
        public int Number;
        public NumberStatus Status;

        public NumberState(int number, NumberStatus status)
        {
            Number = number;
            Status = status;
        }
    }

    public abstract record NumberStatus
    {
    }
}
