using System;
using System.Threading;

namespace SELVARIX.Weld.Base {
    /// <summary>
    /// Computes a value lazily and invalidates it only when an input is changed.
    /// TInput must be a value that will be cached for comparison. 
    /// TResult will be computed only when TInput changes and is not kept.
    /// </summary>
    /// <typeparam name="TInput"></typeparam>
    /// <typeparam name="TResult"></typeparam>
    public class LazyWithDependency<TInput, TResult> {
        #region private fields

        private readonly Func<TInput> _input;

        private readonly Func<TInput, TResult> _predicate;
        private bool _calculated;
        private TInput _lastInput;
        private TResult _lastValue;

        #endregion

        #region constructors

        public LazyWithDependency(Func<TInput> input, Func<TInput, TResult> predicate) {
            Validation.AssertArgument(null != input, "input must not be null");
            Validation.AssertArgument(null != predicate, "predicate must not be null");
            _input = input;
            _predicate = predicate;
        }

        #endregion

        #region public members

        public TResult Value {
            get {
                var input = _input();

                if (false == _calculated || false == Equals(_lastInput, input)) {
                    // critical section to avoid multiple calls of _predicate on the same input
                    var lockTaken = false;
                    var inputLock = _input;
                    try {
                        Monitor.Enter(inputLock, ref lockTaken);
                        if (false == _calculated || false == Equals(_lastInput, input)) {
                            _lastValue = _predicate(input);
                            _lastInput = input;
                            _calculated = true;
                        }
                    } finally {
                        if (lockTaken)
                            Monitor.Exit(inputLock);
                    }
                }

                return _lastValue;
            }
        }

        #endregion
    }
}
