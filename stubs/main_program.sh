#!/bin/sh
# Stand-in for the main program: the updater starts it at the end of a run, and it only says so.
echo "Main program stand-in started in $(pwd)"
