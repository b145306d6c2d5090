namespace SELVARIX.Weld.Base
{
    // General purpose discrete quantile estimator
    public interface IDiscreteQuantiles<T>
    {
        void AddSample(T item);

        /// <summary>
        /// The bool tells whether item holds a result for the query.
        /// </summary>
        bool TryGetQuantile(float query, out T item);

        bool Invariants();
    }
}
