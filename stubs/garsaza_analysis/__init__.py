"""Stand-in for the Garsaza analysis package (not in this repository): the drawing reader
(garsaza_analysis.drawings) that DrawingAnalyzer runs and the drawing reviewer
(garsaza_analysis.drawings.review) that IsolatedAnalysisProcess runs. Python 3 stdlib only."""
