/*
 * Prints whether human presence detection is supported and the current (dim, lock, wake) state,
 * then prints each state reported through the registered callback until Enter is pressed, and
 * unregisters it.
 */
using DataCollection;
using System;

namespace HpdExample
{
    class Program
    {
        static void Main()
        {
            HpdHelper.Instance.Initialize();
            Console.WriteLine($"HPD supported: {HpdHelper.Instance.IsHpdSupported()}");
            Console.WriteLine($"HPD state (dim, lock, wake): {HpdHelper.Instance.GetHpdSensorState()}");
            HpdHelper.Instance.RegisterHpdStateChanged(state => Console.WriteLine($"HPD state changed: {state}"));
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            // Unregistering stops further callbacks, as the tests expect: a change made after this
            // call reaches no callback.
            HpdHelper.Instance.UnRegisterHpdStateChanged();
        }
    }
}
