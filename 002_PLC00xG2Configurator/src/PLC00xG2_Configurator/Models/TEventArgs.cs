/*
 * Generic event arguments that carry one value of any type, set at construction and exposed
 * read-only.
 */
namespace PLC00xG2_Configurator.Models
{
    using System;

    public class TEventArgs<T> : EventArgs
    {
        private T data;
        public T Data
        {
            get
            {
                return data;
            }
        }
        public TEventArgs(T data)
        {
            this.data = data;
        }
    }
}
