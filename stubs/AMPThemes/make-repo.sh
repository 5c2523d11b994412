#!/bin/sh
# Stand-in for the AMP Themes git repository: makes one in the new folder given, from the theme
# folders beside this script. The commit's author, committer and dates are fixed, so a repository
# made again has the same commit and an existing clone pulls from it cleanly.
set -e
mkdir -p "$1"
cp -R "$(dirname "$0")"/. "$1"
cd "$1"
rm make-repo.sh
export GIT_AUTHOR_NAME=Themes GIT_AUTHOR_EMAIL=themes@localhost GIT_AUTHOR_DATE=2024-01-01T00:00:00Z
export GIT_COMMITTER_NAME=Themes GIT_COMMITTER_EMAIL=themes@localhost GIT_COMMITTER_DATE=2024-01-01T00:00:00Z
git init -q -b main
git add -A
git -c commit.gpgsign=false commit -qm "Themes"
