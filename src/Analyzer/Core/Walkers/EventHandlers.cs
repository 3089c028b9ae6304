/*
 * Declares the handler signature, in standard sender plus event-args form, for the
 * after-block-visit event.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Walkers;

public delegate void AfterBlockVisitHandler(object sender, AfterBlockVisitEventArgs e);
