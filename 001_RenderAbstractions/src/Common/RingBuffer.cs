/*
 * Keeps the most recent items up to a fixed capacity in a circular array, where _head is the slot
 * of the oldest item and _count the number in use. Once the array is full, Add overwrites the
 * oldest item.
 */
using System;

namespace Render.Abstractions.Common
{
    public sealed class RingBuffer<T>
    {
        private readonly T[] _buffer;
        private int _head;
        private int _count;

        public RingBuffer(int capacity)
        {
            _buffer = new T[capacity];
        }

        public int Count => _count;
        public int Capacity => _buffer.Length;

        /// <summary>
        /// Index 0 maps to the oldest item at _head and wraps past the array end.
        /// </summary>
        public T this[int index] =>
            _buffer[(_head + index) % _buffer.Length];

        public void Add(T item)
        {
            // When full, the oldest slot is reused: with capacity 3 holding a, b, c at head 0,
            // adding d writes slot 0 and moves head to 1, so this[0] becomes b.
            if (_count >= _buffer.Length)
            {
                _buffer[_head] = item;
                _head = (_head + 1) % _buffer.Length;
                return;
            }

            _buffer[(_head + _count) % _buffer.Length] = item;
            _count++;
        }

        // Removes the oldest element
        public void RemoveFirst()
        {
            if (_count == 0) return;
            // Clearing the slot stops the array from keeping the removed item.
            _buffer[_head] = default!;
            _head = (_head + 1) % _buffer.Length;
            _count--;
        }

        public void Clear()
        {
            Array.Clear(_buffer, 0, _buffer.Length);
            _head = 0;
            _count = 0;
        }
    }
}
