#!/usr/bin/env bash
# Stands in for VS Code's code.cmd: prints the folder it was asked to open.
echo "code.cmd opens: $*"
