using System;

namespace Core.ClientService.DataContract
{
    public enum CS_PreTranslateStep
    {
        PreTranslate
    }

    public enum CS_TranslateStep
    {
        Translate,
        Download,
        EndStep
    }

    public enum CS_MergeFileStep
    {
        Merge,
        Download
    }

    public enum CS_MergeTranslateStep
    {
        PreTranslateFile,
        TranslateFile,
        MergeFile,
        EndStep
    }

    public enum CS_PdfConvertStep
    {
        Convert,
        Download,
        EndStep
    }

    /// <summary>
    /// The progress that the service sends: the step is a member of the call's step enum.
    /// </summary>
    public class StepInfo
    {
        public int Step { get; set; }

        public double Progress { get; set; }

        public StepInfo<T> To<T>() where T : struct, Enum
        {
            return new StepInfo<T> {Step = (T)Enum.ToObject(typeof(T), Step), Progress = Progress};
        }
    }

    public class StepInfo<T>
    {
        public T Step { get; set; }

        /// <summary>
        /// Percent, 0 to 100.
        /// </summary>
        public double Progress { get; set; }

        /// <summary>
        /// What runs inside the step: the inner step, led by "part/count" when the step has parts.
        /// </summary>
        public string SubStep { get; set; }
    }

    /// <summary>
    /// A step that runs once for each of Count parts.
    /// </summary>
    public record PartStep<T>(T Step, int Count);

    public static class Prog
    {
        public static PartStep<CS_MergeTranslateStep> Get_CS_MergeTranslateStep(int count)
        {
            return new PartStep<CS_MergeTranslateStep>(CS_MergeTranslateStep.TranslateFile, count);
        }

        public static void Set<T>(this Action<StepInfo<T>> cb, T step, double progress = 100)
        {
            cb?.Invoke(new StepInfo<T> {Step = step, Progress = progress});
        }

        public static void Set<T, TSub>(this Action<StepInfo<T>> cb, T step, StepInfo<TSub> sub)
        {
            cb?.Invoke(new StepInfo<T> {Step = step, Progress = sub.Progress, SubStep = sub.Step.ToString()});
        }

        /// <summary>
        /// Part index of mStep.Count: the progress spans all parts, so part 2 of 4 at 50% is 37.5%.
        /// </summary>
        public static void Set<T, TSub>(this Action<StepInfo<T>> cb, PartStep<T> mStep, int index, StepInfo<TSub> sub)
        {
            cb?.Invoke(new StepInfo<T>
            {
                Step = mStep.Step,
                Progress = (index * 100 + sub.Progress) / mStep.Count,
                SubStep = $"{index + 1}/{mStep.Count} {sub.Step}"
            });
        }
    }
}
