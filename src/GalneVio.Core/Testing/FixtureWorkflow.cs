namespace GalneVio.Core.Testing
{
    /// <summary>How a fixture's Brep becomes a sheet: a closed solid (Manifold) or an open surface model (NonManifold).</summary>
    internal enum FixtureWorkflow
    {
        /// <summary>
        /// These names are the accepted Workflow strings in fixture.json, so renaming a member
        /// changes which files parse.
        /// </summary>
        Manifold,
        NonManifold
    }
}
