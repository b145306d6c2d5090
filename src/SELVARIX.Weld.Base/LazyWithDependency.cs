using System;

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

        private readonly Func<TInput, TResult> _compute;
        private bool _calculated;
        private TInput _lastInput;
        private TResult _lastValue;

        #endregion

        #region constructors

        public LazyWithDependency(Func<TInput> input, Func<TInput, TResult> compute) {
            Validation.AssertArgument(null != input, "input must not be null");
            Validation.AssertArgument(null != compute, "compute must not be null");
            _input = input;
            _compute = compute;
        }

        #endregion

        #region public members

        /// <summary>
        /// The input is read on every access. Compute runs again only when the input differs from
        /// the last by Equals, so a new but equal reference without value equality triggers a
        /// recompute.
        /// </summary>
        public TResult Value {
            get {
                var input = _input();

                if (false == _calculated || false == Equals(_lastInput, input)) {
                    // critical section to avoid multiple calls of _compute on the same input
                    lock (_input) {
                        // Checked again under the lock because another thread may have computed
                        // for this input in the meantime.
                        if (false == _calculated || false == Equals(_lastInput, input)) {
                            _lastValue = _compute(input);
                            _lastInput = input;
                            _calculated = true;
                        }
                    }
                }

                return _lastValue;
            }
        }

        #endregion
    }
}
