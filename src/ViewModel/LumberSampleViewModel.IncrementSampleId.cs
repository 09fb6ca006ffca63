namespace PortableLumberGrader.ViewModel
{
    public partial class LumberSampleViewModel
    {
        /// <summary>
        /// The increment button is enabled while the sample id text holds a valid id.
        /// </summary>
        private bool CanIncrementSampleId() => SampleId.HasValue;
    }
}
