namespace Virgo_DRT.Module
{
    /// <summary>
    /// Recipe control while the chamber is in Process: pause, resume, and a new recipe content for the running recipe
    /// </summary>
    public partial class PMEntity
    {
        private bool FnPauseProcess(object[] param)
        {
            _processRoutine.PauseRecipe();
            return true;
        }

        private bool FnResumeRecipe(object[] param)
        {
            _processRoutine.ResumeRecipe();
            return true;
        }

        private bool FnUpdateRecipe(object[] param)
        {
            // The first parameter must be the new recipe content as a string; UpdateRecipe's
            // result is returned as this call's result.
            return _processRoutine.UpdateRecipe((string)param[0]);
        }
    }
}
