#!/bin/sh
# Stands in for the point-of-sale software: runs until it is killed.
exec sleep 60
