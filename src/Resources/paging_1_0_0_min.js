// written in issue 3
